namespace OBSController
{
    /// <summary>
    /// Transition sémantique repérée par la passe 1 de ClaudeClient
    /// </summary>
    public class SemanticBoundary
    {
        public int ChunkIndex { get; set; }
        public int Confidence { get; set; }
        public string TransitionType { get; set; }
        public string BriefDescription { get; set; }
        public string PreviousTopic { get; set; }
        public string NewTopic { get; set; }
    }
}
