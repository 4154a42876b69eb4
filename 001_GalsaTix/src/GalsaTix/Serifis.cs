namespace GalsaTix
{
    /// <summary>
    /// The obfuscated build's hidden strings. They are not restored here: each member holds only
    /// its own name, so that the files that read them build, and no hidden text is written into
    /// the source. Only the members that files in the build use are listed.
    /// </summary>
    internal static class Serifis
    {
        internal const string Piece_007A = nameof(Piece_007A);
        internal const string Piece_007E = nameof(Piece_007E);
        internal const string Piece_0455 = nameof(Piece_0455);
        internal const string SI_0030 = nameof(SI_0030);
        internal const string SI_0040 = nameof(SI_0040);
        internal const string SI_005C = nameof(SI_005C);
        internal const string SI_0061 = nameof(SI_0061);
        internal const string SI_0112 = nameof(SI_0112);
        internal const string SI_0132 = nameof(SI_0132);
        internal const string SI_0139 = nameof(SI_0139);
        internal const string SI_0161 = nameof(SI_0161);
        internal const string SI_0169 = nameof(SI_0169);
        internal const string SI_01B7 = nameof(SI_01B7);
        internal const string SI_01D6 = nameof(SI_01D6);
        internal const string SI_01EF = nameof(SI_01EF);
        internal const string SI_01F6 = nameof(SI_01F6);
        internal const string SI_0213 = nameof(SI_0213);
        internal const string SI_022C = nameof(SI_022C);
        internal const string SI_0250 = nameof(SI_0250);
        internal const string SI_028F = nameof(SI_028F);
        internal const string SI_02F5 = nameof(SI_02F5);
        internal const string SI_02FE = nameof(SI_02FE);
        internal const string SI_0345 = nameof(SI_0345);
        internal const string SI_048E = nameof(SI_048E);
        internal const string SI_04A1 = nameof(SI_04A1);
        internal const string SI_04A7 = nameof(SI_04A7);
        internal const string SI_04BA = nameof(SI_04BA);
        internal const string SI_04CE = nameof(SI_04CE);
        internal const string SI_04D1 = nameof(SI_04D1);
        internal const string SI_04F0 = nameof(SI_04F0);
        internal const string SI_04F7 = nameof(SI_04F7);
    }
}
