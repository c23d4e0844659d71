using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyvaNor.Community;

/// <summary>
/// A community category with the number of snippets in it.
/// </summary>
public class CommunityCategory
{
    /// <summary>
    /// Also the value sent back as the category filter.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("count")]
    public int Count { get; set; }
}

/// <summary>
/// Answer of /community/categories.php.
/// </summary>
public class CommunityCategoriesResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("categories")]
    public List<CommunityCategory> Categories { get; set; } = new();

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Answer of /community/snippets.php: one page and the total for the current filters.
/// </summary>
public class CommunitySnippetsResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("snippets")]
    public List<CommunitySnippet> Snippets { get; set; } = new();

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("has_more")]
    public bool HasMore { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Answer of /community/vote.php: the snippet's counts after the vote and the caller's vote.
/// </summary>
public class CommunityVoteResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("upvotes")]
    public int Upvotes { get; set; }

    [JsonPropertyName("downvotes")]
    public int Downvotes { get; set; }

    [JsonPropertyName("user_vote")]
    public string? UserVote { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Answer of /community/nickname.php.
/// </summary>
public class CommunityNicknameResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
