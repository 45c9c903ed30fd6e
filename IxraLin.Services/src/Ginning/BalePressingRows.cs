using System.Linq;

namespace IxraLin.Services.Ginning;

/// <summary>One saved batch offered as pressing input, with its masters flattened to names.</summary>
public sealed record PressingInputRow(long BatchId,
                                      string BatchNo,
                                      long GodownId,
                                      string GodownName,
                                      string ItemName,
                                      string VarietyName,
                                      decimal Kg);

/// <summary>One pressed bale of a batch, with its line, number, grade and pressed weight.</summary>
public sealed record BaleRow(long Id,
                             int LineNo,
                             string BaleNo,
                             long? GradeId,
                             string GradeName,
                             decimal PressedKg,
                             long BatchId);

/// <summary>The quality values asked for a bale; <c>null</c> per field stands for an unspecified value.</summary>
public sealed record BaleQuality(decimal? StapleMm, decimal? Micronaire, decimal? StrengthGtex, decimal? TrashPercent, decimal? MoisturePercent)
{
    /// <summary>Whether any quality was specified at all.</summary>
    public bool Any => StapleMm is not null || Micronaire is not null || StrengthGtex is not null || TrashPercent is not null || MoisturePercent is not null;

    /// <summary>A joined, unit-suffixed readout of the qualities that were specified; a quality left unset is
    /// omitted rather than shown as a blank.</summary>
    public string Text
    {
        get
        {
            // The pieces are in form order and each piece is omitted, not blanked, when unset.
            const string Separator = "   ";
            // Interpolation formats with the current culture, so the decimal mark follows it.
            // "0.##" rounds to two places and drops trailing zeros (28.50 shows as 28.5), while
            // strength keeps one place (29.27 shows as 29.3).
            string?[] Pieces =
            [
                StapleMm is { } Staple ? $"Staple {Staple:0.##} mm" : null,
                Micronaire is { } Mic ? $"Mic {Mic:0.##}" : null,
                StrengthGtex is { } Strength ? $"Strength {Strength:0.#} g/tex" : null,
                TrashPercent is { } Trash ? $"Trash {Trash:0.##} %" : null,
                MoisturePercent is { } Moisture ? $"Moisture {Moisture:0.##} %" : null
            ];
            // Filtering before the join keeps the three-space separator only between set values,
            // so Staple 28.5 and Trash 2 give "Staple 28.5 mm   Trash 2 %". With nothing set the
            // result is an empty string, matching Any being false.
            return string.Join(Separator, Pieces.Where(P => P is not null));
        }
    }
}
