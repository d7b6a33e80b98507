/// <summary>
/// Two ints per symbol; ReadDynamicTables stores code lengths into Value.
/// </summary>
internal struct HuffmanCode
{
    public int Length;
    public int Value;
}
