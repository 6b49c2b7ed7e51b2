namespace TelvoLia.SDK.DTO
{
    public record GalleryItemDTO(long Id, string Label);

    /// <summary>
    /// The gallery's question, its image answers and the position of the one to show first.
    /// </summary>
    public record GalleryRequestDTO(int Position, GalleryItemDTO Question, GalleryItemDTO[] Answers)
    {
        /// <summary>
        /// Moved by the gallery's navigation.
        /// </summary>
        public int Position { get; set; } = Position;

        /// <summary>
        /// Sent by the page; the voting clears it when the response is open read-only.
        /// </summary>
        public bool IsEditable { get; set; }
    }
}
