/*
 * Trims strings and splits a session ID into space-separated groups of three, counted from the
 * right.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows;

namespace ContactTechnicalSupport.CommonHelp
{
    public class StringFormat
    {
        public static string SafeTrim(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.Trim();
        }

        public static string FormatSessionID(string sessionID)
        {
            if (string.IsNullOrEmpty(sessionID) || string.IsNullOrEmpty(sessionID.Trim()))
            {
                return sessionID;
            }
            // The two leading spaces let a leftover head of one or two characters still form a
            // three-character match, so "1234567" becomes "  1 234 567 " and then "1 234 567"
            // after trimming.
            string sessionIDWithFixedFormat = "  " + sessionID;
            sessionIDWithFixedFormat = Regex.Replace(sessionIDWithFixedFormat, ".{3}", "$0 ", RegexOptions.RightToLeft);
            return sessionIDWithFixedFormat.Trim();
        }
    }
}
