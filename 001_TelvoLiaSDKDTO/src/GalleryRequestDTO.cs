namespace TelvoLia.SDK.DTO
{
    public record GalleryItemDTO(long Id, string Label);

    /// <summary>
    /// The gallery's question, its image answers and the position of the one to show first.
    /// </summary>
    public record GalleryRequestDTO(int Position, GalleryItemDTO Question, GalleryItemDTO[] Answers);
}
