using System.Buffers;

namespace System.Text.RegularExpressions.Generated;

/// <summary>What the generated regular expressions beside this file share.</summary>
internal static class GeneratedRegexHelpers
{
    /// <summary>The process-wide match timeout, infinite unless the application sets one.</summary>
    internal static readonly TimeSpan s_defaultTimeout =
        AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

    /// <summary>Whether a match timeout is in force.</summary>
    internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

    /// <summary>The characters a <c>cdnserverip</c> line can start with: tab, space and C in either case.</summary>
    internal static readonly SearchValues<char> SearchTabSpaceC = SearchValues.Create("\t Cc");
}
