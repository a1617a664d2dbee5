namespace CalmeVel
{
    /// <summary>
    /// A row of the Partitions / PartitionsEx table
    /// </summary>
    public class PartitionRowData
    {
        public string paritionId;
        public string tableId;
        public int? partitionType;
        public string directory;
        public bool extype;
    }
}
