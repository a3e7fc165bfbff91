/*
 * Declares the Totp dependency property, whose change callback runs Refresh, and exposes the last
 * rendered code as CurrentValue. Also splits a code into the groups shown on screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace TalroNix.OnePassword
{
    internal sealed partial class TotpView
    {
        public static readonly DependencyProperty TotpProperty = DependencyProperty.Register(
            name: nameof(Totp),
            propertyType: typeof(Totp),
            ownerType: typeof(TotpView),
            typeMetadata: new PropertyMetadata((sender, args) => ((TotpView)sender).Refresh()));

        public TotpView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Refresh sets this to the code it renders, or an empty string when no Totp is set.
        /// </summary>
        public string CurrentValue { get; private set; }

        public Totp Totp
        {
            get => (Totp)this.GetValue(TotpProperty);
            set => this.SetValue(TotpProperty, value);
        }

        /// <summary>
        /// Codes of 5, 6 or 9 characters are split into groups of 3, all others into groups of 4,
        /// with any remainder coming first as a shorter group. A 5-character code gives "12","345",
        /// 7 gives "123","4567", and 8 gives "1234","5678". An empty or null code yields nothing.
        /// </summary>
        public static IEnumerable<string> Split(string code)
        {
            if (code is null)
                yield break;

            // Convert the groupSize to use 3 if the code is going to be 9 digits.
            var groupLength = code.Length == 5 || code.Length == 6 || code.Length == 9 ? 3 : 4;
            var pos = 0;
            var remainder = code.Length % groupLength;
            if (remainder > 0)
            {
                yield return code.Substring(0, remainder);
                pos = remainder;
            }

            while (pos < code.Length)
            {
                yield return code.Substring(pos, groupLength);
                pos += groupLength;
            }
        }
    }
}
