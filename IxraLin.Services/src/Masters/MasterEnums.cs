namespace IxraLin.Services.Masters;

/// <summary>Field kinds of the generic module engine.</summary>
public enum FieldKind
{
    Text, MultiLineText, Code, Phone, Email, Gstin, Pan, Ifsc,
    Integer, Weight, Money, Percent,
    Bool, Date, Time,
    Choice, Lookup,
    MultiChoice
}

/// <summary>Scope of a master record: one shared list per company, or private to one branch.</summary>
public enum MasterScope
{
    /// <summary>
    /// Company is the first member, so it is the default(MasterScope) value.
    /// </summary>
    Company,
    Branch
}
