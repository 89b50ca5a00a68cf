namespace MySensorsDriver
{
    /// <summary>
    /// Routing data for one node; ParentNodeId and Distance describe its position in the mesh
    /// relative to the gateway.
    /// </summary>
    public class NodeConfig
    {
        /// <summary>
        /// Unique node ID overrided by ChildNodeTable lookups based on BaseRadioId
        /// </summary>
        public byte NodeId { get; set; }
           
        /// <summary>
        /// Parent node ID between 1~254
        /// </summary>
        public byte ParentNodeId { get; set; }

        /// <summary>
        /// The number of hops this node is away from the Gateway.
        /// </summary>
        public byte Distance { get; set; }
     
    }
}
