/*
 * Builds a data URI for an image file: it picks a MIME type from the extension, reads the bytes
 * through the optional loader or from disk, then Base64-encodes them.
 */
using System;
using System.Text;
using System.IO;

namespace ALBELOR.TemplateEngine {
	public class InlineImage {
		public static string InlineImageForSrc(string filePath, Func<string, byte[]>? loadFile = null) {
			string contentType = Path.GetExtension(filePath).ToLower() switch {
				".png" => "image/png",
				".jpg" => "image/jpg",
				".svg" => "image/svg+xml",
				var ext => throw new Exception($"unknown extension {ext} for image embedding {filePath}")
			};
			byte[]? data = null;
			if (loadFile is not null) data = loadFile(filePath);
			// A loader that returns null falls back to reading the file from disk.
			if( data is null) data = File.ReadAllBytes(filePath);
			string content = Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
			var sb = new StringBuilder();
			sb.Append("data:");
			sb.Append(contentType);
			// AppendLine puts a newline after the comma, and InsertLineBreaks wraps the Base64
			// text every 76 characters.
			sb.AppendLine(";base64,");
			sb.Append(content);
			return sb.ToString();
		}
	}
}
