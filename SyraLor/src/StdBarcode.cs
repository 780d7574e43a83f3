/*
 * Decides whether a raw scanned string is a standard retail barcode. After trimming, it must be 8,
 * 12, 13 or 14 digits with a valid GS1 check digit, must not repeat one digit throughout, and must
 * not start with an excluded prefix. CheckDigitOk does the arithmetic; Is calls it only once every
 * character is known to be a digit.
 */
using System;

namespace SyraLor
{
    /// <summary>
    /// 标准商品码判定：8/12/13/14 位纯数字且 GS1 校验位正确；
    /// 排除全同数字，以及店内码/称重码等前缀（13 位 2 开头、02/04/05、98/99；12 位 2/4/5；8 位 0/2）。
    /// 用于挡住自定义码进入图片链。
    /// </summary>
    public static class StdBarcode
    {
        public static bool Is(string raw)
        {
            if (raw == null) return false;
            string c = raw.Trim();
            switch (c.Length)
            {
                case 8: case 12: case 13: case 14: break;
                default: return false;
            }
            for (int i = 0; i < c.Length; i++)
                if (c[i] < '0' || c[i] > '9') return false;
            if (!CheckDigitOk(c)) return false;
            // A 14-digit code is accepted only with a leading zero. That zero is dropped so the
            // prefix rules below see the 13-digit form, and it adds nothing to the check-digit sum
            // already verified.
            if (c.Length == 14)
            {
                if (c[0] != '0') return false;
                c = c.Substring(1);
            }
            // This test runs after the check digit, so a code such as 00000000, whose check digit
            // is valid, is still rejected here.
            bool ident = true;
            for (int i = 1; i < c.Length; i++) if (c[i] != c[0]) { ident = false; break; }
            if (ident) return false;
            char a = c[0];
            if (c.Length == 13)
            {
                if (a == '2') return false;
                if (a == '0' && (c[1] == '2' || c[1] == '4' || c[1] == '5')) return false;
                if (a == '9' && (c[1] == '8' || c[1] == '9')) return false;
            }
            else if (c.Length == 12)
            {
                if (a == '2' || a == '4' || a == '5') return false;
            }
            else if (a == '0' || a == '2') return false;
            return true;
        }

        /// <summary>GS1 校验：ITF-14/EAN-13/UPC-A/EAN-8 这一族的算法。</summary>
        public static bool CheckDigitOk(string digits)
        {
            int n = digits.Length;
            if (n < 2) return false;
            int sum = 0;
            for (int i = 0; i < n - 1; i++)
                sum += (digits[i] - '0') * ((n - 1 - i) % 2 == 1 ? 3 : 1);
            return (10 - sum % 10) % 10 == digits[n - 1] - '0';
        }
    }
}
