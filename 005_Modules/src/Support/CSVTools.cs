// The module classes import CSVTools; their CSV helpers now live in Renmeza.Support.CSV.
namespace CSVTools
{
}
