using System.Collections.Generic;
using System.Globalization;
using Talrarel.Globals.Localization;

namespace Talrarel.BusinessLogic.Devices
{
    /// <summary>
    /// Explains the system status code that the instrument reports with each sample. Each set bit
    /// is one warning.
    /// </summary>
    public static class StatusCodeInterpreter
    {
        /// <summary>
        /// Returns one message per set bit, lowest bit first. Zero gives the all clear message and
        /// a negative code the invalid code message.
        /// </summary>
        public static IList<string> GetErrorsForCode(int code)
        {
            var errors = new List<string>();
            if (code < 0)
            {
                errors.Add(Lang.StatusCode_Invalid);
                return errors;
            }
            if (code == 0)
            {
                errors.Add(Lang.StatusCode_AllClear);
                return errors;
            }
            // Bits 0 to 13 have their own message; a higher set bit is reported by its number.
            string[] bitMessages =
                {
                    Lang.StatusCode_Bit0, Lang.StatusCode_Bit1, Lang.StatusCode_Bit2, Lang.StatusCode_Bit3,
                    Lang.StatusCode_Bit4, Lang.StatusCode_Bit5, Lang.StatusCode_Bit6, Lang.StatusCode_Bit7,
                    Lang.StatusCode_Bit8, Lang.StatusCode_Bit9, Lang.StatusCode_Bit10, Lang.StatusCode_Bit11,
                    Lang.StatusCode_Bit12, Lang.StatusCode_Bit13
                };
            for (int bit = 0; bit < 31; bit++)
            {
                if ((code & (1 << bit)) == 0)
                {
                    continue;
                }
                errors.Add(bit < bitMessages.Length
                               ? bitMessages[bit]
                               : Lang.StatusCode_GenericErrorHeader + bit.ToString(CultureInfo.InvariantCulture));
            }
            return errors;
        }
    }
}
