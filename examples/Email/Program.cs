/*
 * Builds a sample order and renders the e-mail template beside the executable into subject, plain
 * text and HTML, then prints all three.
 */
using ALBELOR.TemplateEngine;

var order = new Order("Ann", [new("pen", 2), new("notebook", 1)], true, new DateTime(2026, 12, 11));
Renderer.RenderEMailFromFile(Path.Combine(AppContext.BaseDirectory, "template.html"), order, out var html, out var text, out var subject);

Console.WriteLine($"Subject: {subject}");
Console.WriteLine("--- text ---");
Console.WriteLine(text);
Console.WriteLine("--- html ---");
Console.WriteLine(html);

record Line(string Name, int Qty);
record Order(string Name, Line[] Items, bool Express, DateTime Date);
