/*
 * Describes one dashboard report as an immutable record compared by value: two identifiers, a
 * name, a title, an author and publishing details.
 */
using System.Text;

namespace TelvoLia.SDK.DTO.Dashboards;

public record ReportTO
{
    /// <summary>
    /// Id and HashId are separate identifiers stored as given; nothing here derives one from the
    /// other or checks that either is set.
    /// </summary>
    public ReportTO(string Id, string HashId, string Name, string Title, UserTO Author, PublishingTO Publishing)
    {
        this.Id = Id;
        this.HashId = HashId;
        this.Name = Name;
        this.Title = Title;
        this.Author = Author;
        this.Publishing = Publishing;
    }

    public string Id { get; init; }
    public string HashId { get; init; }
    public string Name { get; init; }
    public string Title { get; init; }
    /// <summary>
    /// The record's equality and hashing call Author's and Publishing's own Equals and GetHashCode,
    /// so two reports match only if those nested values match too.
    /// </summary>
    public UserTO Author { get; init; }
    public PublishingTO Publishing { get; init; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ReportTO");
        stringBuilder.Append(" { ");
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    public void Deconstruct(out string Id, out string HashId, out string Name, out string Title, out UserTO Author, out PublishingTO Publishing)
    {
        Id = this.Id;
        HashId = this.HashId;
        Name = this.Name;
        Title = this.Title;
        Author = this.Author;
        Publishing = this.Publishing;
    }
}
