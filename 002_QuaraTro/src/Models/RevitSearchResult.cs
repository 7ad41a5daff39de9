namespace QuaraTro.Models
{
    /// <summary>
    /// A view or sheet value found by the refactor search. Results are equal when all three
    /// values are, so a pick survives a rebuilt result list.
    /// </summary>
    public class RevitSearchResult
    {
        public int ElementId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            return obj is RevitSearchResult other &&
                   ElementId == other.ElementId &&
                   Type == other.Type &&
                   Value == other.Value;
        }

        public override int GetHashCode()
        {
            return ElementId.GetHashCode() ^ (Type ?? "").GetHashCode() ^ (Value ?? "").GetHashCode();
        }
    }
}
