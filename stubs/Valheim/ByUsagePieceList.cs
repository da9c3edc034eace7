// Stand-in for ByUsagePieceList, a type of the game: the build menu's rows, one per usage tag with its label.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class ByUsagePieceList
{
    public Piece.UsageTagFlags[] m_usageTags;
    public string[] m_usageTagDisplayNames;
    public string m_name;

    // One row for every usage tag the game knows, labelled with the tag's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ByUsagePieceList(string name)
    {
        m_name = name;
        var tags = new List<Piece.UsageTagFlags>();
        foreach (Piece.UsageTagFlags tag in Enum.GetValues(typeof(Piece.UsageTagFlags)))
            if (tag != Piece.UsageTagFlags.None)
                tags.Add(tag);
        m_usageTags = tags.ToArray();
        m_usageTagDisplayNames = tags.ConvertAll(tag => tag.ToString()).ToArray();
    }
}
