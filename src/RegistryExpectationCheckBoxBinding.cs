/*
 * Ties a check box to an outside boolean state. A user toggle calls check or uncheck, then the box
 * is reset from isChecked so it shows what actually took effect. A flag keeps that reset from
 * firing the handlers again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    public sealed class RegistryExpectationCheckBoxBinding
    {
        bool UpdatingIsChecked = false;

        public RegistryExpectationCheckBoxBinding(CheckBox checkBox, Func<bool?> isChecked, Action check, Action uncheck)
        {
            if (checkBox is null)
            {
                throw new ArgumentNullException(nameof(checkBox));
            }

            // A null result from isChecked shows as unchecked.
            checkBox.IsChecked = isChecked() == true;

            checkBox.Checked += (object sender, RoutedEventArgs __) =>
            {
                if (UpdatingIsChecked)
                {
                    return;
                }

                check();
                // Re-reading the state after the action means a change that did not take effect
                // flips the box back.
                UpdateIsChecked(sender, isChecked);
            };

            checkBox.Unchecked += (object sender, RoutedEventArgs __) =>
            {
                if (UpdatingIsChecked)
                {
                    return;
                }

                uncheck();
                UpdateIsChecked(sender, isChecked);
            };
        }

        void UpdateIsChecked(object sender, Func<bool?> isChecked)
        {
            // Setting IsChecked raises Checked or Unchecked synchronously, and this flag makes
            // those handlers return early instead of acting again. The finally block clears the
            // flag even if isChecked throws.
            UpdatingIsChecked = true;

            try
            {
                ((CheckBox)sender).IsChecked = isChecked() == true;
            }
            finally
            {
                UpdatingIsChecked = false;
            }
        }
    }
}
