// PowerMainScreen imports TorridonInstallLocations; the program finds its files beside the exe and needs nothing from it.
namespace TorridonInstallLocations
{
}
