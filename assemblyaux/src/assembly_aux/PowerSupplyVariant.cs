namespace DalleVex.Om.PpcLib.Modules
{
    /// <summary>
    /// The variant byte a module answers to ReadVariant, in the order of the types 12BA..12BF.
    /// </summary>
    public enum PowerSupplyVariant : byte
    {
        Bnc1X,
        Bnc4X,
        Lemo1X,
        Lemo4X,
        Bnc2X,
        Lemo2X
    }
}
