/*
 * Replaces named placeholders in a Word document body with tables built from JSON rows.
 * InsertTable finds each paragraph whose text holds a `<<name>>` marker (plain or entity-escaped)
 * matching the given name. It splits that paragraph in place. Text before each marker becomes a
 * new paragraph styled like the original, and each marker becomes a table laid out from the column
 * configuration. Text after the last marker stays in the original paragraph.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using static LandeLor.Services.ExtendedMetadata;

namespace LandeLor.Services
{
public static class ExtendedMetadataDocument
{
public static void InsertTable(OpenXmlElement root, string name, string value, string configuration)
{
// Paragraph text is joined across all its Text elements, so a marker split over several runs is
// still found.
var items = root.Descendants<Paragraph>().Select(paragraph => new
{
Paragraph = paragraph,
Text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text))
}).Select(item => new
{
item.Paragraph,
item.Text,
Matches = Regex.Matches(item.Text, @"(?:<<|&lt;&lt;)\s*([^>]+?)\s*(?:>>|&gt;&gt;)").Cast<Match>().Where(m => string.Equals(NormalizeName(m.Groups[1].Value), NormalizeName(name), StringComparison.OrdinalIgnoreCase)).ToList()
}).Where(item => item.Matches.Count > 0).ToList();
if (items.Count == 0)
return;
var columns = Columns(configuration);
var normalized = Normalize(11, value, configuration, false);

// A null normalized value parses as an empty array, giving a table with only the header row.
using var document = JsonDocument.Parse(normalized ?? "[]");
foreach (var item in items)
{
// o is the offset in item.Text just past the previous marker, so each slice holds only the text
// between markers.
int o = 0;
foreach(Match j in item.Matches)
{
string text = item.Text.Substring(o, j.Index - o);
if (!string.IsNullOrWhiteSpace(text))
item.Paragraph.InsertBeforeSelf(TextParagraph(text, item.Paragraph));
item.Paragraph.InsertBeforeSelf(CreateTable(columns, document.RootElement));
o = j.Index + j.Length;
}
var texts = item.Paragraph.Descendants<Text>().ToList();
// The trailing text goes into the first Text element and the others are blanked, so formatting of
// later runs is lost. A Text element exists here because the paragraph's text contained a match.
texts[0].Text = item.Text.Substring(o);
texts[0].Space = SpaceProcessingModeValues.Preserve;
foreach (var t in texts.Skip(1)) t.Text="";
}
}
/// <summary>
/// Strips asterisks and collapses whitespace, so "*Nume  client*" compares equal to "nume client"
/// under the case-insensitive match.
/// </summary>
static string NormalizeName(string name) => Regex.Replace(name.Replace("*","").Trim(), @"\s+", " ");


static Table CreateTable( List<ExtendedMetadata.Column> columns, JsonElement rows)
{
// Width 5000 in Pct units (fiftieths of a percent) spans the full text width.
var table=new Table(new TableProperties(new TableWidth{Width="5000",Type=TableWidthUnitValues.Pct},new TableBorders(new TopBorder{Val=BorderValues.Single,Size=4},new LeftBorder{Val=BorderValues.Single,Size=4},new BottomBorder{Val=BorderValues.Single,Size=4},new RightBorder{Val=BorderValues.Single,Size=4},new InsideHorizontalBorder{Val=BorderValues.Single,Size=4},new InsideVerticalBorder{Val=BorderValues.Single,Size=4})),new TableGrid(columns.Select(_ => new GridColumn()).ToArray()));
var header=new TableRow(new TableRowProperties(new TableHeader()));header.Append(columns.Select(c=>Cell(c.Name,true)));table.Append(header);
foreach(var row in rows.EnumerateArray()){var tr=new TableRow();tr.Append(columns.Select(c=>{
// A missing or null property yields an empty cell.
var value=row.TryGetProperty(c.Name,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():"";
if (c.TypeCode == 6 && bool.TryParse(value, out var b)) value = b ? "Da" : "Nu";
// For example "1234.50" becomes "1234,5", using a comma separator and dropping trailing zeros.
// Values that fail to parse are kept as written.
if (c.TypeCode == 3 && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) value = d.ToString("0.############################", CultureInfo.GetCultureInfo("ro-RO")); // 28 zecimale
if (c.TypeCode == 4 && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,DateTimeStyles.None, out var date)) value=date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
return Cell(value,false);}).ToArray());table.Append(tr);}
return table;
}

static Paragraph TextParagraph(string text, Paragraph original)
{
var paragraph=new Paragraph();
if(original.ParagraphProperties!=null)
{
var p=(ParagraphProperties)original.ParagraphProperties.CloneNode(true);
// Removes copied section properties, which would otherwise insert an extra section break.
p.RemoveAllChildren<SectionProperties>();
paragraph.Append(p);
}
var run=new Run();
// Only the first run's formatting is copied to the new text.
var props=original.Descendants<Run>().FirstOrDefault()?.RunProperties;
if(props!=null)run.Append(props.CloneNode(true));
run.Append(new Text(text){Space=SpaceProcessingModeValues.Preserve});
paragraph.Append(run);
return paragraph;
}
static TableCell Cell(string value,bool header)
{
var run=new Run();
if(header)run.Append(new RunProperties(new Bold()));
// Line endings are unified, so "a\r\nb" becomes a, Break, b within one run.
foreach(var p in value.Replace("\r\n","\n").Replace('\r','\n').Split('\n'))
{if(run.Elements<Text>().Any())run.Append(new Break());run.Append(new Text(p){Space=SpaceProcessingModeValues.Preserve});}
return new TableCell(new Paragraph(run));
}
}
}
