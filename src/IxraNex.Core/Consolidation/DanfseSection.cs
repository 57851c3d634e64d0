using System.Collections.Generic;

namespace IxraNex.Core.Consolidation;

/// <summary>One labelled cell of a DANFSE box. <paramref name="Span"/> = columns spanned; <paramref name="Shaded"/> = grey fill.</summary>
internal sealed record DanfseCell(string Label, string Value, int Column, int Span = 1, bool Shaded = false);

/// <summary>A grid box with an optional section title above it. <paramref name="TopLine"/> lists (column, span) pairs along the top border.</summary>
internal sealed record DanfseSection(string Title, IReadOnlyList<IReadOnlyList<DanfseCell>> Rows,
    IReadOnlyList<(int Column, int Span)> TopLine);
