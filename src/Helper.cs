/*
 * Removes every <...> tag: "<b>hi</b>" becomes "hi".
 */
using System;
using System.Text.RegularExpressions;

namespace oscar {
  public class Helper {
    public static string StripHTML(string html) {
      return Regex.Replace(html, @"<.*?>", string.Empty);
    }
  }
}
