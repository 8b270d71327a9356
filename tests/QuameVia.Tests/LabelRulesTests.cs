/*
 * Unit tests for preparing barcode label jobs and for picking a printer, with no network or
 * printer involved. Job builds a valid job for one printer name, and each test changes one value
 * and then calls Prepare. Prepare either returns the expanded labels with their barcode modules
 * and page count, or throws ArgumentException with a message the test matches by fragment.
 */
using QuameVia.Labels;
using QuameVia.WindowsPrinting;

namespace QuameVia.Tests;

public sealed class LabelRulesTests
{
    /// <summary>
    /// With no labels passed the job gets one default label that passes every check, so the
    /// dimension tests fail only on the value they change.
    /// </summary>
    private static BarcodeLabelJob Job(params BarcodeLabel[] labels) => new()
    {
        PrinterNameContains = "Zebra",
        Labels = labels.Length == 0 ? [new BarcodeLabel { Ean = "6001234567890" }] : [.. labels]
    };

    [Fact]
    public void Prepare_expands_copies_into_code128_labels_and_counts_pages()
    {
        // 3 + 2 copies give 5 labels in the given order, and with 2 columns that is ceil(5 / 2) =
        // 3 pages.
        var job = Job(new BarcodeLabel { Ean = "ABC-123", Copies = 3 }, new BarcodeLabel { Ean = "X", Copies = 2 });
        job.Columns = 2;

        var prepared = job.Prepare();

        Assert.Equal(5, prepared.Labels.Count);
        Assert.Equal(["ABC-123", "ABC-123", "ABC-123", "X", "X"], prepared.Labels.Select(l => l.Ean));
        // The modules must equal ZXing's Code 128 encoding of the same text, so letters and
        // hyphens are accepted as well as digits.
        Assert.Equal(new ZXing.OneD.Code128Writer().encode("ABC-123"), prepared.Labels[0].Modules);
        Assert.Equal(3, prepared.PageCount);
        Assert.Equal(112, job.PaperWidthMm);
    }

    /// <summary>
    /// Rows test width 19 and 111, height 14 and 151, columns 0 and 5, gap 11 and a NaN width, and
    /// each of them must be refused with the same message.
    /// </summary>
    [Theory]
    [InlineData(19, 30, 1, 2)]
    [InlineData(111, 30, 1, 2)]
    [InlineData(55, 14, 1, 2)]
    [InlineData(55, 151, 1, 2)]
    [InlineData(55, 30, 0, 2)]
    [InlineData(55, 30, 5, 2)]
    [InlineData(55, 30, 2, 11)]
    [InlineData(100, 30, 3, 0.5)] // each column fits, but the roll is wider than 300 mm
    [InlineData(double.NaN, 30, 1, 2)]
    public void Prepare_refuses_invalid_dimensions(double width, double height, int columns, double gap)
    {
        var job = Job();
        (job.LabelWidthMm, job.LabelHeightMm, job.Columns, job.ColumnGapMm) = (width, height, columns, gap);

        var error = Assert.Throws<ArgumentException>(() => job.Prepare());
        Assert.Contains("Invalid label dimensions", error.Message);
    }

    [Fact]
    public void Prepare_refuses_missing_printer_and_label_count_outside_1_to_1000()
    {
        // A job built without the helper has no printer name and is refused for that reason.
        Assert.Contains("printer name", Assert.Throws<ArgumentException>(() => new BarcodeLabelJob { Labels = [new BarcodeLabel { Ean = "1" }] }.Prepare()).Message);
        var empty = Job();
        empty.Labels = [];
        Assert.Contains("between 1 and 1,000", Assert.Throws<ArgumentException>(() => empty.Prepare()).Message);
        var tooMany = Job();
        // 1001 labels is one more than allowed.
        tooMany.Labels = Enumerable.Range(0, 1001).Select(_ => new BarcodeLabel { Ean = "1" }).ToList();
        Assert.Contains("between 1 and 1,000", Assert.Throws<ArgumentException>(() => tooMany.Prepare()).Message);
    }

    /// <summary>
    /// Copy counts of 0 and 10,001 are both refused with the same message the whole-job cap uses.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(10_001)]
    public void Prepare_refuses_copy_counts_outside_1_to_10000(int copies)
    {
        var error = Assert.Throws<ArgumentException>(() => Job(new BarcodeLabel { Ean = "1", Copies = copies }).Prepare());
        Assert.Contains("at most 10,000 labels", error.Message);
    }

    [Fact]
    public void Prepare_caps_the_whole_job_at_10000_labels()
    {
        // 6,000 + 4,000 = 10,000 passes and 6,000 + 4,001 = 10,001 fails, so the cap applies to
        // copies summed across all labels.
        Assert.Equal(10_000, Job(new BarcodeLabel { Ean = "1", Copies = 6_000 }, new BarcodeLabel { Ean = "2", Copies = 4_000 }).Prepare().Labels.Count);
        var error = Assert.Throws<ArgumentException>(() =>
            Job(new BarcodeLabel { Ean = "1", Copies = 6_000 }, new BarcodeLabel { Ean = "2", Copies = 4_001 }).Prepare());
        Assert.Contains("at most 10,000 labels", error.Message);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("caf\u00e9")]
    [InlineData("tab\there")]
    public void Prepare_requires_a_printable_ascii_barcode(string? ean)
    {
        var error = Assert.Throws<ArgumentException>(() => Job(new BarcodeLabel { Ean = ean }).Prepare());
        Assert.Contains("printable ASCII", error.Message);
        // 81 characters is refused even though every one of them is a printable digit.
        Assert.Throws<ArgumentException>(() => Job(new BarcodeLabel { Ean = new string('1', 81) }).Prepare());
    }

    [Fact]
    public void Prepare_limits_label_text_to_500_characters()
    {
        // A 500-character description passes while a 501-character style fails, so the limit
        // covers more than one text field.
        Assert.Single(Job(new BarcodeLabel { Ean = "1", Description = new string('d', 500) }).Prepare().Labels);
        var error = Assert.Throws<ArgumentException>(() => Job(new BarcodeLabel { Ean = "1", Style = new string('s', 501) }).Prepare());
        Assert.Contains("500 characters", error.Message);
    }

    [Fact]
    public void ValidateResolution_needs_two_pixels_per_module()
    {
        // A 20-character barcode gives many modules, and 300 dpi gives each module at least two
        // pixels while 96 dpi does not. A resolution of 0 is refused with its own message.
        var prepared = Job(new BarcodeLabel { Ean = "60012345678901234567" }).Prepare();

        prepared.ValidateResolution(300);
        Assert.Contains("too wide", Assert.Throws<ArgumentException>(() => prepared.ValidateResolution(96)).Message);
        Assert.Contains("resolution", Assert.Throws<ArgumentException>(() => prepared.ValidateResolution(0)).Message);
    }

    [Fact]
    public void SelectPrinter_takes_exact_name_then_one_partial_match()
    {
        // The first name matches exactly, ignoring case and outer spaces, even though the second
        // name also contains it. A fragment found in both names is refused, and a fragment found
        // in none is refused as not found.
        string[] printers = ["Zebra ZD420", "Zebra ZD420 (Copy 1)", "Pitman QP-20"];

        Assert.Equal("Zebra ZD420", WindowsBarcodeLabelPrinter.SelectPrinter(printers, " zebra zd420 "));
        Assert.Equal("Pitman QP-20", WindowsBarcodeLabelPrinter.SelectPrinter(printers, "pitman"));
        Assert.Contains("was not found", Assert.Throws<ArgumentException>(() => WindowsBarcodeLabelPrinter.SelectPrinter(printers, "Brother")).Message);
        Assert.Contains("More than one", Assert.Throws<ArgumentException>(() => WindowsBarcodeLabelPrinter.SelectPrinter(printers, "ZD420")).Message);
    }
}
