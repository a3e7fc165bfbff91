/*
 * Validator that takes a string and returns a string result.
 */
using System;

namespace TalroNix.OnePassword.UI.Primitives {
    public delegate String ValidationMethod(String value);
}
