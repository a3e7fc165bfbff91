/*
 * Shows a vault, which is required and cannot be replaced after construction.
 */
using System;

namespace TalroNix.OnePassword
{
	internal sealed class VaultPart : Part
	{
		public ScreenVault Vault { get; }

		public VaultPart(ScreenVault vault)
		{
			AccessibleValueName = "vault";
			Vault = vault ?? throw new ArgumentNullException("vault");
		}
	}
}
