/*
 * Kinds of section field, from plain and concealed text to dates, addresses and references.
 */
using System;

namespace TalroNix.OnePassword.Rams {
	public enum SectionFieldKinds {
		Unknown,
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
		Reference,
	}
}
