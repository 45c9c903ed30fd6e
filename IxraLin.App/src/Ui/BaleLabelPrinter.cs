using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Ui;

/// <summary>Bale labels: one label a page, in the order given, sent as one print job.</summary>
public static class BaleLabelPrinter
{
    /// <summary>100 × 75 mm in 1/96 inch, used when the printer reports no label size.</summary>
    const double LabelWidth = 100 / 25.4 * 96;
    const double LabelHeight = 75 / 25.4 * 96;

    public static async Task PrintAsync(IReadOnlyList<BaleInfo> bales, SessionInfo session)
    {
        if (bales.Count == 0) return;
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(session.CompanyId);
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;
        double width = dlg.PrintTicket.PageMediaSize?.Width ?? LabelWidth;
        double height = dlg.PrintTicket.PageMediaSize?.Height ?? LabelHeight;

        var doc = new FixedDocument();
        // The paginator size must match the pages, or the driver scales or cuts them.
        doc.DocumentPaginator.PageSize = new Size(width, height);
        foreach (var b in bales)
        {
            var label = new StackPanel { Width = width - 24 };
            label.Children.Add(new TextBlock { Text = company.Name, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            label.Children.Add(new TextBlock { Text = b.BaleNo, FontSize = 28, FontWeight = FontWeights.Bold });
            // A bale with no variety or grade leaves that part out.
            label.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { b.ItemName, b.VarietyName, b.GradeName }.Where(t => !string.IsNullOrEmpty(t))),
                FontSize = 12, TextWrapping = TextWrapping.Wrap });
            // LabelKg is the pressed weight once the bale has left stock.
            label.Children.Add(new TextBlock { Text = $"{b.LabelKg:#,##0.###} kg", FontSize = 18, FontWeight = FontWeights.SemiBold });
            label.Children.Add(new TextBlock { Text = $"Press {b.PressNo} · {Fmt.Date(b.PressDate)} · {b.OwnerText}", FontSize = 10, TextWrapping = TextWrapping.Wrap });

            var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            FixedPage.SetLeft(label, 12);
            FixedPage.SetTop(label, 12);
            page.Children.Add(label);
            var content = new PageContent();
            ((IAddChild)content).AddChild(page);
            doc.Pages.Add(content);
        }
        dlg.PrintDocument(doc.DocumentPaginator, bales.Count == 1 ? "Bale label " + bales[0].BaleNo : $"{bales.Count} bale labels");
    }
}
