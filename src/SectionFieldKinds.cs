/*
 * Lists section field kinds. Unknown is explicitly zero and the rest count up from one in
 * declaration order, so inserting a member renumbers those after it.
 */
using System;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// fieldTypes in single-section fields.
    /// </summary>
    public enum SectionFieldKinds
    {
        Unknown = 0,
        String,
        Concealed,
        Url,
        Email,
        Phone,
        Menu,
        CreditCardType,
        Gender,
        Date,
        MonthYear,
        Address,
        Reference
    }
}
