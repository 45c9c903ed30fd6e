namespace IxraLin.Services.Ginning;

/// <summary>Bir kalının üretim—depo bağlamı (etiket ve fire hesabı için).</summary>
public sealed record BaleInfo(
    long BaleId,
    string BaleNo,
    long PressingId,
    string PressNo,
    string PressDate,          // yyyy-MM-dd — tek tarih kaynağı sarımdır
    string SeasonName,
    string ItemName,
    string VarietyName,
    long? GradeId,
    string GradeName,
    string OwnerKind,
    long? OwnerPartyId,
    string OwnerName,
    long? GodownId,
    string GodownName,
    decimal PressedKg,          // üretilen (presten çıkan) kg — HİÇBİR zaman azalmaz
    decimal Kg,                 // güncel stok kg — satılınca 0'a iner
    BaleQuality Quality,
    long ItemId = 0,            // etikette ürün kodu; 0=bilinmiyor
    long? VarietyId = null,     // barkodda çeşit kodu
    long? AgencyId = null       // acenta partisi varsa
)
{
    /// <summary>
    /// Only a positive current Kg counts as in stock; zero or below means sold out, and LabelKg
    /// then prints PressedKg, e.g. Kg 0, PressedKg 225 prints 225.
    /// </summary>
    public bool InStock => Kg > 0m;

    /// <summary>
    /// Built again on every read from OwnerKind and OwnerName.
    /// </summary>
    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);

    /// <summary>Etiketlerde gösterilen kg — stok çıkmış kalıpta üretim kg'ı (istenen davranış),
    /// yoksa güncel stok.</summary>
    public decimal LabelKg => InStock ? Kg : PressedKg;
}
