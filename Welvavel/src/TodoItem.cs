using System.Text.Json.Serialization;

namespace Welvavel;

/// <summary>One item of the todo list.</summary>
internal sealed class TodoItem
{
	public string Due { get; set; }

	public string At { get; set; }

	public bool Done { get; set; }

	public long Created { get; set; }

	public long DoneAt { get; set; }

	/// <summary>
	/// Not serialized, so it is false again whenever the list is reloaded.
	/// </summary>
	[JsonIgnore]
	public bool Reminded { get; set; }

	/// <summary>
	/// Default empty strings keep these non-null when missing from JSON.
	/// </summary>
	public string Id { get; set; } = "";

	public string Text { get; set; } = "";
}
