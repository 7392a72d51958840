/*
 * Checks the renderer's public entry points against one shared object graph. It covers marker
 * replacement in HTML, plain text and SVG, the template elements, e-mail rendering with subject
 * extraction and image inlining, filtering by language, and error messages.
 */
using System.Globalization;
using ALBELOR.Sys;
using ALBELOR.TemplateEngine;

public class RendererTests {
	public class Money {
		public decimal Amount = 5;
		/// <summary>
		/// Receives the text after the colon in a marker, so ${Price:c} renders as "c:5".
		/// </summary>
		public string ToString(string format) => $"{format}:{Amount}";
	}

	public class Item {
		public string Name { get; set; } = "";
		public int Qty;
	}

	public class Data {
		public string Name = "Ann";
		public Item Best = new() { Name = "pen", Qty = 3 };
		public List<Item> Items = new() { new() { Name = "a", Qty = 1 }, new() { Name = "b", Qty = 2 } };
		public bool Flag = false;
		public DateTime When = new(2026, 1, 2);
		public Money Price = new();
		public string Markup = "<b>bold</b>";
		/// <summary>
		/// Called from a marker with a quoted argument: ${Greet("bob")} gives "hi bob".
		/// </summary>
		public string Greet(string who) => "hi " + who;
	}

	/// <summary>
	/// The htmlLang text needs its own leading space, e.g. " lang=\"en,de\". Each call renders
	/// against a fresh Data.
	/// </summary>
	static string Html(string body, Languages language = Languages.Undefined, string htmlLang = "")
		=> Renderer.RenderHtmlFromString($"<html{htmlLang}><body>{body}</body></html>", new Data(), language: language);

	[Fact]
	public void Html_FromString_ReplacesMarkersAndAppliesTemplateElements() {
		var html = Html("<p>${Name} ${Best.Name} ${When:yyyy-MM-dd} ${Greet(\"bob\")} ${Price:c}</p>"
			+ "<ul><li source=\"Items\" title=\"${Name}\">${Name}=${Qty}</li></ul><i if=\"Flag\">yes</i><i if=\"!Flag\">no</i>"
			+ "<fragment><u>${Name}</u></fragment><div id=\"r\"><s>${Best.Qty}</s></div><ref idref=\"r\"></ref>"
			+ "<placeholder replacement=\"Markup\"></placeholder>");
		// Per the expected output, a head is added and source repeats the li once per item. Its
		// markers then resolve against that item, both in attributes and in text. The false if
		// branch is dropped and fragment is unwrapped. The ref becomes a copy of the id="r"
		// element without the id, and placeholder is replaced by the unescaped Markup string.
		Assert.Equal("<html><head></head><body><p>Ann pen 2026-01-02 hi bob c:5</p>"
			+ "<ul><li title=\"a\">a=1</li><li title=\"b\">b=2</li></ul><i>no</i>"
			+ "<u>Ann</u><div id=\"r\"><s>3</s></div><div><s>3</s></div><b>bold</b></body></html>", html);
	}

	[Fact]
	public void PlainText_ReplacesMarkers_UnknownOnesLeftEmpty() {
		// Data has no Nope member, so that marker becomes empty text rather than an error.
		Assert.Equal("Dear Ann, .", Renderer.ReplaceStringsInPlainText("Dear ${Name}, ${Nope}.", new Data()));
	}

	[Fact]
	public void PlainText_DoubledBraceInAMarker_IsAnEscapedBrace() {
		// The doubled "}}" becomes a single brace, so the format passed to Money.ToString is
		// "{x}", giving "{x}:5".
		Assert.Equal("[{x}:5]", Renderer.ReplaceStringsInPlainText("[${Price:{x}}}]", new Data()));
	}

	[Fact]
	public void Svg_FromString_GivesTheSvgElementAlone() {
		var svg = Renderer.RenderSvgFromString("<svg width=\"${Best.Qty}\"><text>${Name}</text></svg>", new Data());
		Assert.Equal("<svg width=\"3\"><text>Ann</text></svg>", svg);
	}

	[Fact]
	public void EMail_FromFile_TakesSubjectOutAndInlinesImagesFromTheTemplatesFolder() {
		var dir = Directory.CreateTempSubdirectory().FullName;
		var image = "<svg xmlns=\"http://www.w3.org/2000/svg\"/>";
		File.WriteAllText(Path.Combine(dir, "logo.svg"), image);
		File.WriteAllText(Path.Combine(dir, "pen.svg"), image);
		// The second src resolves per item of Best, giving "pen.svg", which is why that file is
		// written.
		File.WriteAllText(Path.Combine(dir, "mail.html"), "<html><body><subject>Hello ${Name}</subject><p>Dear ${Name}</p>"
			+ "<img src=\"logo.svg\"><img source=\"Best\" src=\"${Name}.svg\"></body></html>");

		Renderer.RenderEMailFromFile(Path.Combine(dir, "mail.html"), new Data(), out var html, out var text, out var subject);

		Assert.Equal("Hello Ann", subject);
		// The subject and images are absent from the text, leaving only the paragraph.
		Assert.Equal("Dear Ann", text);
		var imgs = Renderer.HtmlDocFromString(html).QuerySelectorAll("img");
		Assert.Equal(2, imgs.Length);
		foreach (var img in imgs) {
			var src = img.GetAttribute("src")!;
			Assert.StartsWith("data:image/svg+xml;base64,", src);
			// Decoding everything after the comma must yield the file's original bytes.
			Assert.Equal(image, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(src[(src.IndexOf(',') + 1)..])));
		}
	}

	[Theory]
	[InlineData(Languages.German, "Hallo!")]
	[InlineData(Languages.French, "Hello")] // not in <html lang>: its first code
	public void Lang_KeepsTheElementsOfTheLanguage(Languages language, string expected) {
		// The html lang lists "en,de". German keeps the de and "!en" paragraphs. French is
		// unlisted, so en is used, dropping both others.
		var html = Html("<p lang=\"de\">Hallo</p><p lang=\"en\">Hello</p><p lang=\"!en\">!</p>", language, " lang=\"en,de\"");
		Assert.Equal(expected, Renderer.HtmlDocFromString(html).Body!.TextContent);
	}

	[Fact]
	public void Lang_WithoutALanguagePassedIn_UsesTheCurrentUICulture() {
		var culture = CultureInfo.CurrentUICulture;
		try {
			CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
			// No language is passed, so it-IT selects Italian and only the it paragraph remains.
			Assert.Equal("<html><head></head><body><p>Ciao</p></body></html>", Html("<p lang=\"it\">Ciao</p><p lang=\"en\">Hi</p>"));
		} finally {
			CultureInfo.CurrentUICulture = culture;
		}
	}

	[Fact]
	public void InlineImage_FromLoader_IsADataUriWithItsContentType() {
		// The uppercase .PNG extension still maps to image/png. The bytes 1, 2, 3 encode to
		// "AQID", after a line break.
		Assert.Equal($"data:image/png;base64,{Environment.NewLine}AQID", InlineImage.InlineImageForSrc("a/b.PNG", _ => [1, 2, 3]));
	}

	[Fact]
	public void Errors_AreReported() {
		// A marker never closed with a brace.
		Assert.Equal("cannot find end marker",
			Assert.Throws<Exception>(() => Renderer.ReplaceStringsInPlainText("${Name", new Data())).Message);
		Assert.Equal("cannot find closing bracket for method call",
			Assert.Throws<Exception>(() => Renderer.ReplaceStringsInPlainText("${Greet(\"x\"}", new Data())).Message);
		Assert.StartsWith("unknown extension .gif",
			Assert.Throws<Exception>(() => InlineImage.InlineImageForSrc("a.gif", _ => [1])).Message);
	}
}
