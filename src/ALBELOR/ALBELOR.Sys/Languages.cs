using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALBELOR.Sys {
	/// <summary>
	/// Undefined must stay first: it is default(Languages), which unknown codes map to.
	/// </summary>
	public enum Languages {
		Undefined,
		English,
		German,
		French,
		Italian,
	}

	public class LanguageInfo {
		/// <summary>
		/// Keys are lowercase and the default comparer is case-sensitive, so callers lowercase
		/// codes before looking them up.
		/// </summary>
		private static readonly Dictionary<string, LanguageInfo> ByCode = new() {
			["en"] = new(Languages.English),
			["de"] = new(Languages.German),
			["fr"] = new(Languages.French),
			["it"] = new(Languages.Italian),
		};

		public Languages Language { get; }

		/// <summary>
		/// Private, so the instances in ByCode are the only ones and FromCode always hands out
		/// those shared objects.
		/// </summary>
		private LanguageInfo(Languages language) {
			Language = language;
		}

		/// Look up a language by its ISO 639-1 code, e.g. "en"; null for an unknown code unless throwIfUnknown
		public static LanguageInfo? FromCode(string code, bool throwIfUnknown) {
			if (ByCode.TryGetValue(code, out var info)) return info;
			if (throwIfUnknown) throw new ArgumentException($"unknown language code {code}", nameof(code));
			return null;
		}
	}

	public static class Local {
		/// The language of the current UI culture, Undefined when it is not one of Languages
		public static Languages CurrentLanguage => LanguageInfo.FromCode(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, false)?.Language ?? Languages.Undefined;
	}
}
