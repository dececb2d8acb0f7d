/*
 * Rounding and parsing helpers that fall back to a default value instead of throwing.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Ivy {
    public class Math {
        public static double Round(double number, int digits) {
            // Halves move away from zero: Round(2.5, 0) gives 3 and Round(-2.5, 0) gives -3.
            return System.Math.Round(number, digits, MidpointRounding.AwayFromZero);
        }
        public static int GetInt(string text, int defaultValue = 0) {
            int value = 0;
            if(int.TryParse(text, out value)) {
                return value;
            }
            return defaultValue;
        }

        public static double GetDouble(string text, double defaultValue = 0d) {
            double value = 0;
            // "1,234.5" gives 1234.5 whatever the device culture is.
            if(double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)) {
                return value;
            }
            return defaultValue;
        }

        public static bool GetBool(string text) {
            // Only exactly "1" is true; "true" gives false, and null text throws.
            if(text.Equals("1")) {
                return true;
            }
            return false;
        }
    }
}
