namespace Renmeza.Torridon.QfwInterfaces
{
    /// <summary>
    /// None is the first member, so it is the value zero that an unset FPGAType holds.
    /// </summary>
    public enum FPGAType { None, JTAG, Fixture, FixtureFpga, ModuleFpga }

    /// <summary>
    /// Declares an interface responsible for parsing the contents of an FPGA content file.
    /// </summary>
    public interface IFPGAImage
    {
        //Declares the size of the FPGA image metadata.
        int DataSize { get; }

        //Declares the size of the FPGA image extracted data.
        int AlgoSize { get; }

        //Accesses the algo content of the FPGA image file.
        byte[] Algo { get; set; }

        //Accesses the metadata content of the FPGA image file.
        byte[] Data { get; set; }
    }
}
