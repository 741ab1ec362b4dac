/*
 * Formats typed digits as a phone number shaped like (555) 555-5555. Non-digits return char 0.
 * Each digit is appended at the end, ignoring pos, along with the brackets, space or hyphen that
 * belong at the text's current length. pos is then moved to just after it.
 */
using UnityEngine;

namespace TMPro
{
    [System.Serializable]
    public class TMP_PhoneNumberValidator : TMP_InputValidator
    {
        // Custom text input validation function
        public override char Validate(ref string text, ref int pos, char ch)
        {
            Debug.Log("Trying to validate...");
            if (ch < '0' || ch > '9')
                return (char)0;

            // Only the last pass, where i equals the current length, changes text; earlier passes
            // just overwrite pos, so pos ends as set by the case for that length.
            int length = text.Length;

            for (int i = 0; i < length + 1; i++)
            {
                switch (i)
                {
                    // Typing 5 ten times from empty builds "(5", "(55", "(555) ", "(555) 5" and so
                    // on up to "(555) 555-5555", with pos 2, 3, 6, 7 and on up to 14.
                    case 0:
                        if (i == length)
                            text = "(" + ch;
                        pos = 2;
                        continue;
                    // At length 1, the digit is appended with no bracket added, so the first
                    // character stands in the bracket's place.
                    case 1:
                        if (i == length)
                            text += ch;
                        pos = 2;
                        continue;
                    case 2:
                        if (i == length)
                            text += ch;
                        pos = 3;
                        continue;
                    case 3:
                        if (i == length)
                            text += ch + ") ";
                        pos = 6;
                        continue;
                    // Lengths 4, 5 and 9 mean the text stops before a separator, so the separator
                    // is written ahead of the digit; e.g. "(555" becomes "(555) 5".
                    case 4:
                        if (i == length)
                            text += ") " + ch;
                        pos = 7;
                        continue;
                    case 5:
                        if (i == length)
                            text += " " + ch;
                        pos = 7;
                        continue;
                    case 6:
                        if (i == length)
                            text += ch;
                        pos = 7;
                        continue;
                    case 7:
                        if (i == length)
                            text += ch;
                        pos = 8;
                        continue;
                    case 8:
                        if (i == length)
                            text += ch + "-";
                        pos = 10;
                        continue;
                    case 9:
                        if (i == length)
                            text += "-" + ch;
                        pos = 11;
                        continue;
                    case 10:
                        if (i == length)
                            text += ch;
                        pos = 11;
                        continue;
                    case 11:
                        if (i == length)
                            text += ch;
                        pos = 12;
                        continue;
                    case 12:
                        if (i == length)
                            text += ch;
                        pos = 13;
                        continue;
                    // Once text is 14 or more characters, no case matches the final pass, so
                    // nothing more is appended and pos ends at 14.
                    case 13:
                        if (i == length)
                            text += ch;
                        pos = 14;
                        continue;
                }
            }

            return ch;
        }
    }
}
