namespace CalmeVel
{
    /// <summary>
    /// A row of the Containers table
    /// </summary>
    public class ContainerRowData
    {
        public string partitionId;
        public string containerId;
        public string secureDirs;
        public string name;
        public string directory;
    }
}
