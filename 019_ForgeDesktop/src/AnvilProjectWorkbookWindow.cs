/*
 * Lists one project's workbook records from a store and lets the user add new ones. The list is
 * fetched by project id once the window loads; an add writes a record built from the chosen type
 * and trimmed title, then clears the title box and fetches the list again so the grid shows what
 * the store holds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Forge.Operations.Abstractions;

namespace Forge.Desktop;

/// <summary>Anvil's first-class project-owned operating records.</summary>
public partial class AnvilProjectWorkbookWindow : Window
{
    private readonly EngineeringProject _project;
    private readonly IProjectWorkbookStore _store;

    public AnvilProjectWorkbookWindow(EngineeringProject project, IProjectWorkbookStore store)
    {
        InitializeComponent();
        _project = project;
        _store = store;
        ProjectTitle.Text = project.Name;
        // Distinct keeps one entry per enum value, so enum names that share a value appear only
        // once.
        ItemType.ItemsSource = Enum.GetValues<WorkbookItemType>().Distinct();
        ItemType.SelectedItem = WorkbookItemType.Risk;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        Items.ItemsSource = await _store.GetWorkbookAsync(_project.ProjectId);
        Status.Text = "Every record shown here is stored permanently in Anvil.";
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // A missing type or a blank or whitespace-only title stops here without writing anything.
        if (ItemType.SelectedItem is not WorkbookItemType type || string.IsNullOrWhiteSpace(ItemTitle.Text)) { Status.Text = "Choose a record type and enter a title."; return; }
        var now = DateTimeOffset.UtcNow;
        // A fresh Guid on every click makes each add a new record. Both timestamps take the same
        // instant, and the flag after the empty Guid array is false only for Note.
        await _store.UpsertWorkbookItemAsync(new ProjectWorkbookItem(Guid.NewGuid(), _project.OrganizationId, _project.ProjectId, null, type, ItemTitle.Text.Trim(), string.Empty, WorkbookItemStatus.Open, MissionPriority.Normal, null, 0, 0, null, Array.Empty<Guid>(), null, type is not WorkbookItemType.Note, "Anvil Administrator", now, now, 0));
        ItemTitle.Clear();
        await RefreshAsync();
    }
}
