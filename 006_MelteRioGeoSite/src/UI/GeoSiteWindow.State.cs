using System.Data;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI;

/// <summary>The window's state between events, the licence gate, and the arrival table's bookkeeping.</summary>
public partial class GeoSiteWindow
{
    private GeoSiteExternalEventHandler? _handler;
    private Autodesk.Revit.UI.ExternalEvent? _externalEvent;
    private bool _previewMode, _documentAvailable, _busy, _closing;
    private DerroteroDataset? _activeDataset;
    private DataTable? _sourceCellsTable;
    private ProjectCatalog? _projectCatalog;
    private ProjectStateSnapshot? _compassSnapshot;
    private (double TrueNorth, double ProjectNorth, bool Compass, string Language)? _drawnCompass;
    private XYZ? _selectedInternalPoint;
    private double? _printedAreaReference;
    private string? _previousLicenseState;
    private WindowState? _beforeRevitSelection;
    private CancellationTokenSource? _importCancellation;
    private GeoSiteLicenseWindow? _licenseWindow;
    private GeoSiteLicenseStatusWindow? _statusWindow;
    private long _sourceContextRevision;
    private bool _compactSource, _compactDirty, _reviewRequired, _loadingDataset, _applyingCompletion, _completionQueued,
        _arrivalCoordinatesResolved, _liveInputsInitialized, _operationResultActive, _hasCapturedNorthReference,
        _settingCapturedNorthReference, _documentationAssetsRequested, _fillingDocumentationTypes, _refreshQueued,
        _refreshingDocumentation, _refreshingTableCatalog, _restoringRecent, _syncingClosure, _wasManualControl;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>The next live state refills the base point and north inputs from the project.</summary>
    internal void RefillLiveInputs() => _liveInputsInitialized = false;

    /// <summary>Model changes wait behind the licence unless this is the preview.</summary>
    private bool RequiresAccess => !_previewMode && LicenseConnection.Snapshot.State != "ACTIVE";

    private bool AccessGateIsOpen => _licenseWindow is { IsVisible: true };

    /// <summary>Opens (or brings forward) the licence access window.</summary>
    private void ShowAccess(bool expired)
    {
        if (_licenseWindow is null)
        {
            _licenseWindow = new GeoSiteLicenseWindow();
            _licenseWindow.SetOwner(this);
            _licenseWindow.Closed += (_, _) => _licenseWindow = null;
            _licenseWindow.Show();
        }
        GeoSiteLog.Write("LICENSE_ACCESS_SHOWN", expired ? "EXPIRED" : LicenseConnection.Snapshot.State);
        _licenseWindow.Activate();
    }

    /// <summary>
    /// Shows the arrival table: its rows, sides derived from the vertices, headers in the current language;
    /// the window is left in compact mode, and a person's edits are followed.
    /// </summary>
    private void ShowArrivalTable()
    {
        if (_sourceCellsTable is null) return;
        _syncingClosure = true;
        try { ResetArrivalSides(); }
        finally { _syncingClosure = false; }
        _compactSource = true;
        ArrivalGroupHeader.Visibility = Visibility.Visible;
        PointsGrid.Visibility = AdvancedMappingControls.Visibility = MappingIntro.Visibility = Visibility.Collapsed;
        _sourceCellsTable.RowChanged -= SourceCellsEdited;
        _sourceCellsTable.RowChanged += SourceCellsEdited;
        _sourceCellsTable.RowDeleted -= SourceCellsEdited;
        _sourceCellsTable.RowDeleted += SourceCellsEdited;
        SourceRowsGrid.ItemsSource = null;
        SourceRowsGrid.ItemsSource = _sourceCellsTable.DefaultView;
        SourceRowsGrid.Height = Math.Clamp(_sourceCellsTable.Rows.Count * 36 + 40, 140, 380);
    }

    /// <summary>A cell edited, a row added or deleted: the table is read again before it is used, and the review is withdrawn.</summary>
    private void SourceCellsEdited(object sender, DataRowChangeEventArgs e)
    {
        if (_syncingClosure || _applyingCompletion || _loadingDataset) return;
        _compactDirty = true;
        _ocrReviewConfirmed = false;
        QueueTableCompletion();
    }

    /// <summary>Each leg runs from the previous row's vertex to its own; the last row closes on the first vertex.</summary>
    private void ResetArrivalSides()
    {
        if (_sourceCellsTable is not { Rows.Count: > 1 } table) return;
        table.Rows[^1][6] = table.Rows[0][6];
        for (int i = 1; i < table.Rows.Count; i++)
        {
            table.Rows[i][0] = table.Rows[i - 1][6];
            table.Rows[i][1] = table.Rows[i][6];
        }
    }

    /// <summary>The arrival table's group headers and columns follow the language.</summary>
    private void LocalizeArrivalColumns()
    {
        var language = UiLanguage.Current;
        ArrivalSideHeader.Text = language.Choose("LADO", "SIDE");
        ArrivalBearingHeader.Text = language.Choose("RUMBO", "BEARING");
        ArrivalDistanceHeader.Text = language.Choose("DISTANCIA", "DISTANCE");
        ArrivalCoordinateHeader.Text = language.Choose("COORDENADAS", "COORDINATES");
        if (_compactSource && _sourceCellsTable is not null) ShowArrivalTable();
    }

    /// <summary>The group headers span the grid's columns: sides, bearing, distance and coordinates.</summary>
    private void SourceGridLayoutUpdated(object? sender, EventArgs e)
    {
        if (SourceRowsGrid.Columns.Count != 9 || ArrivalGroupHeader.ColumnDefinitions.Count != 4) return;
        int[][] groups = [[0, 1], [2, 3, 4], [5], [6, 7, 8]];
        for (int i = 0; i < groups.Length; i++)
        {
            double width = groups[i].Sum(c => SourceRowsGrid.Columns[c].ActualWidth);
            if (Math.Abs(ArrivalGroupHeader.ColumnDefinitions[i].ActualWidth - width) > 0.5)
                ArrivalGroupHeader.ColumnDefinitions[i].Width = new GridLength(width);
        }
    }

    /// <summary>Sides are derived from the vertices, and the closing vertex repeats the first.</summary>
    private void ArrivalBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (!_compactSource || _sourceCellsTable is null) return;
        int column = e.Column.DisplayIndex, row = e.Row.GetIndex();
        if (column <= 1 || column == 6 && row == _sourceCellsTable.Rows.Count - 1) e.Cancel = true;
    }

    /// <summary>The load page keeps its content no wider than its viewport.</summary>
    private void LoadViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LoadScroll.Content is FrameworkElement content) content.MaxWidth = e.NewSize.Width;
    }

    /// <summary>Ctrl+V outside a text field pastes the clipboard as the source.</summary>
    private void PasteSource_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || e.OriginalSource is TextBox || _busy) return;
        e.Handled = true;
        PasteSource_Click(sender, new RoutedEventArgs());
    }
}
