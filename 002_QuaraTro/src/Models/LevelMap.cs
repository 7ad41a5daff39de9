namespace QuaraTro.Models
{
    /// <summary>
    /// A source level and the target level that stands for it.
    /// </summary>
    public class LevelMap
    {
        public int SourceLevelId { get; set; }
        public string SourceLevelName { get; set; }
        public int TargetLevelId { get; set; }
        public string TargetLevelName { get; set; }
        public string ProjectFingerprint { get; set; }
    }
}
