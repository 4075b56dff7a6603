/*
 * Edits the roadmap items of one engineering project through the connection's client, using one
 * form for both creating and editing. RefreshAsync runs when the window loads and again after
 * every add, save or move. It reloads items, engineers and billing, rebuilds the combo box sources
 * and the indented list, and recomputes the summary lines. `_editingItem` decides whether the form
 * creates a new item or saves an existing one. RefreshAsync and Add_Click catch exceptions and
 * show the message in StatusText.
 */
using Forge.EngineerRegistry.Abstractions;
using Forge.Operations.Abstractions;
using System.Windows;
using System.Windows.Controls;

namespace Forge.Hammer;

public partial class ProjectWorkbookWindow : Window
{
    private readonly HammerConnection _connection;
    private readonly EngineeringProject _project;
    /// <summary>
    /// Snapshot from the last refresh; Flatten, NextSort and MoveAsync all read it, so they only
    /// see server changes after RefreshAsync.
    /// </summary>
    private IReadOnlyList<ProjectWorkbookItem> _items=Array.Empty<ProjectWorkbookItem>();
    private IReadOnlyList<EngineerProfile> _engineers=Array.Empty<EngineerProfile>();
    /// <summary>
    /// Null means Add_Click creates an item. Otherwise Add_Click updates this one, and NewTask and
    /// NewSubtask use it as the parent.
    /// </summary>
    private ProjectWorkbookItem? _editingItem;
    /// <summary>
    /// Distinct drops repeated enum values. NewRecord fills the form with defaults before any data
    /// arrives.
    /// </summary>
    public ProjectWorkbookWindow(HammerConnection connection,EngineeringProject project){InitializeComponent();_connection=connection;_project=project;ProjectName.Text=project.Name;ItemType.ItemsSource=Enum.GetValues<WorkbookItemType>().Distinct();ItemStatus.ItemsSource=Enum.GetValues<WorkbookItemStatus>().Distinct();ItemPriority.ItemsSource=Enum.GetValues<MissionPriority>().Distinct();NewRecord();Loaded+=async(_,_)=>await RefreshAsync();}
    /// <summary>
    /// Parent choices are items whose type falls numerically from Section to Task. Hours sum
    /// minutes over 60, so 90 and 45 minutes give 2.25, shown as "2.3". Items without a target date
    /// never count as overdue. Flatten walks depth first from root items, ordering siblings by
    /// SortOrder then CreatedAt. Each level adds 18 to the left margin, so a depth-2 row gets 36
    /// and a path like "A / B / C". Items whose parent id matches no loaded item are appended
    /// unindented under their own title.
    /// </summary>
    private async Task RefreshAsync(){try{_items=await _connection.Client.GetWorkbookAsync(_project.ProjectId);_engineers=await _connection.Client.GetEngineersAsync();AccountableEngineer.ItemsSource=new[]{EngineerChoice.Unassigned}.Concat(_engineers.Select(x=>new EngineerChoice(x.EngineerId,x.DisplayName)));ParentItem.ItemsSource=new[]{ParentChoice.Root}.Concat(_items.Where(x=>x.Type is >= WorkbookItemType.Section and <= WorkbookItemType.Task).Select(x=>new ParentChoice(x.ItemId,x.Title)));ItemsList.ItemsSource=Flatten();var bills=(await _connection.Client.GetBillingAsync()).Where(x=>x.ProjectId==_project.ProjectId).ToArray();Investment.Text=$"{(decimal)bills.Sum(x=>x.DurationMinutes)/60m:N1} hours / {bills.Sum(x=>x.EngineeringCost):C2}";Summary.Text=$"{_items.Count} roadmap records · {_items.Count(x=>x.Status==WorkbookItemStatus.Completed)} completed · {_items.Count(x=>x.Status==WorkbookItemStatus.Blocked)} blocked · {_items.Count(x=>x.Status!=WorkbookItemStatus.Completed && x.TargetDate<DateTimeOffset.Now)} overdue";StatusText.Text="Roadmap hierarchy, ownership, dates, evidence, and ordering are stored permanently in Anvil.";}catch(Exception ex){StatusText.Text=ex.Message;}}private IReadOnlyList<WorkbookRow>Flatten(){var rows=new List<WorkbookRow>();void Add(Guid?parent,int depth,string path){foreach(var item in _items.Where(x=>x.ParentItemId==parent).OrderBy(x=>x.SortOrder).ThenBy(x=>x.CreatedAt)){var nextPath=string.IsNullOrEmpty(path)?item.Title:path+" / "+item.Title;rows.Add(new WorkbookRow(item,new Thickness(depth*18,0,0,0),nextPath,item.TargetDate?.ToLocalTime().ToString("d")??""));Add(item.ItemId,depth+1,nextPath);}}Add(null,0,"");foreach(var item in _items.Where(x=>x.ParentItemId!=null && _items.All(p=>p.ItemId!=x.ParentItemId)))if(rows.All(r=>r.Item.ItemId!=item.ItemId))rows.Add(new WorkbookRow(item,default,item.Title,item.TargetDate?.ToLocalTime().ToString("d")??""));return rows;}
    /// <summary>
    /// One handler serves both create and save. The validation throw lands in the catch, which puts
    /// the message in StatusText. The Root and Unassigned choices carry null ids, so they store no
    /// parent and no owner.
    /// </summary>
    private async void Add_Click(object s,RoutedEventArgs e){try{if(ItemType.SelectedItem is not WorkbookItemType type||string.IsNullOrWhiteSpace(ItemTitle.Text))throw new InvalidOperationException("Choose a type and enter a title.");var parent=(ParentItem.SelectedItem as ParentChoice)?.Id; var owner=(AccountableEngineer.SelectedItem as EngineerChoice)?.Id;
        // The date picker's local date becomes a DateTimeOffset at local midnight. Status and
        // priority are cast without a null check: NewRecord, run when the window opens, or
        // ItemSelected has already set both combo boxes.
        if(_editingItem is null)await _connection.Client.CreateWorkbookItemAsync(_project.ProjectId,new CreateWorkbookItemRequest(type,ItemTitle.Text.Trim(),ItemDetails.Text.Trim(),(WorkbookItemStatus)ItemStatus.SelectedItem!,(MissionPriority)ItemPriority.SelectedItem!,parent,TargetDate.SelectedDate is {} d?new DateTimeOffset(d):null,0,owner,Array.Empty<Guid>(),null,Verified.IsChecked==true,NextSort(parent)));
        else await _connection.Client.UpdateWorkbookItemAsync((_items.FirstOrDefault(x=>x.ItemId==_editingItem.ItemId)??_editingItem) with{Type=type,ParentItemId=parent,Title=ItemTitle.Text.Trim(),Details=ItemDetails.Text.Trim(),Status=(WorkbookItemStatus)ItemStatus.SelectedItem!,Priority=(MissionPriority)ItemPriority.SelectedItem!,TargetDate=TargetDate.SelectedDate is {} d1?new DateTimeOffset(d1):null,AccountableEngineerId=owner,Verified=Verified.IsChecked==true});
        // Both reset and refresh happen only on success; after a failure the form keeps its input.
        NewRecord();await RefreshAsync();}catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// Takes the highest sibling SortOrder plus one. With no siblings, -1 becomes 0; siblings at 0,
    /// 1 and 4 give 5.
    /// </summary>
    private int NextSort(Guid?parent)=>_items.Where(x=>x.ParentItemId==parent).Select(x=>x.SortOrder).DefaultIfEmpty(-1).Max()+1;
    /// <summary>
    /// Parent and engineer are matched by id against the current combo items. Root or Unassigned is
    /// used when there is no match, for example when the parent's type is not offered as a parent.
    /// </summary>
    private void ItemSelected(object s,SelectionChangedEventArgs e){if(ItemsList.SelectedItem is not WorkbookRow row)return;_editingItem=row.Item;ItemType.SelectedItem=row.Item.Type;ItemStatus.SelectedItem=row.Item.Status;ItemPriority.SelectedItem=row.Item.Priority;ItemTitle.Text=row.Item.Title;ItemDetails.Text=row.Item.Details;TargetDate.SelectedDate=row.Item.TargetDate?.LocalDateTime;Verified.IsChecked=row.Item.Verified;ParentItem.SelectedItem=ParentItem.Items.Cast<ParentChoice>().FirstOrDefault(x=>x.Id==row.Item.ParentItemId)??ParentChoice.Root;AccountableEngineer.SelectedItem=AccountableEngineer.Items.Cast<EngineerChoice>().FirstOrDefault(x=>x.Id==row.Item.AccountableEngineerId)??EngineerChoice.Unassigned;SaveButton.Content="SAVE CHANGES";}
    private void New_Click(object s,RoutedEventArgs e)=>NewRecord();
    private void NewSection_Click(object s,RoutedEventArgs e){NewRecord();ItemType.SelectedItem=WorkbookItemType.Section;}
    /// <summary>
    /// The selection is captured before NewRecord clears it, so the new task goes under the item
    /// that was being viewed.
    /// </summary>
    private void NewTask_Click(object s,RoutedEventArgs e){var parent=_editingItem;NewRecord();ItemType.SelectedItem=WorkbookItemType.Task;ParentItem.SelectedItem=ParentItem.Items.Cast<ParentChoice>().FirstOrDefault(x=>x.Id==parent?.ItemId)??ParentChoice.Root;}
    private void NewSubtask_Click(object s,RoutedEventArgs e){var parent=_editingItem;NewRecord();ItemType.SelectedItem=WorkbookItemType.Subtask;ParentItem.SelectedItem=ParentItem.Items.Cast<ParentChoice>().FirstOrDefault(x=>x.Id==parent?.ItemId)??ParentChoice.Root;}
    /// <summary>
    /// Clearing the list selection raises SelectionChanged, but ItemSelected returns when no row is
    /// selected. Index 0 is Unassigned once RefreshAsync has filled the list.
    /// </summary>
    private void NewRecord(){_editingItem=null;ItemsList.SelectedItem=null;ItemTitle.Clear();ItemDetails.Clear();ItemType.SelectedItem=WorkbookItemType.Task;ItemStatus.SelectedItem=WorkbookItemStatus.NeedsReview;ItemPriority.SelectedItem=MissionPriority.Standard;ParentItem.SelectedItem=ParentChoice.Root;AccountableEngineer.SelectedIndex=0;TargetDate.SelectedDate=null;Verified.IsChecked=false;SaveButton.Content="ADD TO ROADMAP";}
    private async void MoveUp_Click(object s,RoutedEventArgs e)=>await MoveAsync(-1);private async void MoveDown_Click(object s,RoutedEventArgs e)=>await MoveAsync(1);
    /// <summary>
    /// Siblings are ordered as Flatten orders them, then swapped and renumbered 0 to n-1. Only
    /// records whose SortOrder changes are sent. Example: A, B and C have orders 0, 2 and 5. Moving
    /// C up gives A, C, B, so C is saved as 1 and B as 2, while A is left unchanged.
    /// </summary>
    private async Task MoveAsync(int delta){if(_editingItem is null)return;var siblings=_items.Where(x=>x.ParentItemId==_editingItem.ParentItemId).OrderBy(x=>x.SortOrder).ThenBy(x=>x.CreatedAt).ToList();var from=siblings.FindIndex(x=>x.ItemId==_editingItem.ItemId);var to=from+delta;if(from<0||to<0||to>=siblings.Count)return;(siblings[from],siblings[to])=(siblings[to],siblings[from]);for(var i=0;i<siblings.Count;i++)if(siblings[i].SortOrder!=i)await _connection.Client.UpdateWorkbookItemAsync(siblings[i] with{SortOrder=i});await RefreshAsync();}
    private sealed record WorkbookRow(ProjectWorkbookItem Item,Thickness Indent,string PathLabel,string TargetDisplay);
    /// <summary>
    /// Root's null id becomes a null ParentItemId, the same key Flatten uses for top-level items.
    /// </summary>
    private sealed record ParentChoice(Guid?Id,string DisplayName){public static ParentChoice Root{get;}=new(null,"Project root");}
    /// <summary>
    /// Unassigned's null id is saved as no accountable engineer.
    /// </summary>
    private sealed record EngineerChoice(Guid?Id,string DisplayName){public static EngineerChoice Unassigned{get;}=new(null,"Unassigned");}
}
