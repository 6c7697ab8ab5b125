/*
 * Builds the window's whole visual tree in code rather than markup. Each named control is a field
 * created when the window is constructed. InitializeComponent sets fixed captions and tooltips on
 * those controls, attaches their handlers, and nests them through the static Layout helpers into
 * rows, columns, tabs and a dock panel. The theme dictionary has to be merged before anything
 * calls FindResource. The window's Content is set last, and then Window_StateChanged is run once
 * so the caption state matches the window from the start.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow : Window
    {
        /// <summary>
        /// Every control is created when its field initializes, so all of them exist before
        /// InitializeComponent runs. A UIElement can have only one visual parent, so each field
        /// must be added to exactly one container.
        /// </summary>
        internal Border WindowFrame = new();
        internal Image CaptionLogo = new();
        internal Button MinimizeWindowButton = new();
        internal Button MaximizeWindowButton = new();
        /// <summary>
        /// The stroke of this path is bound to the maximize button's Foreground, so the glyph
        /// follows any foreground change the button's style makes.
        /// </summary>
        internal System.Windows.Shapes.Path MaximizeGlyph = new();
        internal Button CloseWindowButton = new();
        internal Image HeaderLogo = new();
        internal TextBlock DocumentText = new();
        internal Button LanguageButton = new();
        internal TextBlock LanguageButtonLabel = new();
        internal TabControl MainTabs = new();
        internal TabControl LoadTabs = new();
        internal ScrollViewer LoadScroll = new();
        internal Button ImportButton = new();
        internal TextBlock SourceFileText = new();
        internal TextBlock SourceStatusText = new();
        internal Button ClearSourceButton = new();
        internal Expander ImportHelpExpander = new();
        internal TextBlock ImportHelpHeader = new();
        internal TextBlock SupportedSourcesText = new();
        internal TextBlock ImportHelpText = new();
        internal Button CopyImportPromptButton = new();
        internal Border DatasetReviewPanel = new();
        internal ComboBox DatasetCombo = new();
        internal TextBlock DatasetReviewText = new();
        internal Expander ColumnMappingPanel = new();
        internal TextBlock MappingHeader = new();
        internal TextBlock MappingIntro = new();
        internal TextBlock SourceCellsHint = new();
        internal StackPanel CoordinateOrderPanel = new();
        internal TextBlock CoordinateOrderLabel = new();
        /// <summary>
        /// This combo gets two blank ComboBoxItems whose content is not set here, and it is read by
        /// position. Its SelectionChanged handler is attached after LayoutChoices selects index 0,
        /// so building the window does not call CompletionOrderChanged.
        /// </summary>
        internal ComboBox CompactCoordinateOrder = new();
        internal Border SourceTableFrame = new();
        internal Grid ArrivalGroupHeader = new();
        internal TextBlock ArrivalSideHeader = new();
        internal TextBlock ArrivalBearingHeader = new();
        internal TextBlock ArrivalDistanceHeader = new();
        internal TextBlock ArrivalCoordinateHeader = new();
        /// <summary>
        /// This grid shares row 1 of the source table with SourceTableRules. SourceTableRules is
        /// added after it, so it draws on top of the rows, while ArrivalGroupHeader takes the
        /// auto-height row above.
        /// </summary>
        internal DataGrid SourceRowsGrid = new();
        internal System.Windows.Shapes.Path SourceTableRules = new();
        internal Button CompleteDataButton = new();
        internal Button ReadHeadersButton = new();
        internal Button PointPrefixButton = new();
        internal StackPanel PointPrefixPanel = new();
        internal TextBlock PointPrefixHint = new();
        internal TextBox PointPrefixText = new();
        internal Button ApplyPointPrefixButton = new();
        internal TextBlock CompletionSummaryText = new();
        internal TextBox RawCellsText = new();
        internal WrapPanel AdvancedMappingControls = new();
        /// <summary>
        /// The mode and unit combos hold plain strings and are read by position: 0 is coordinates
        /// or metres, 1 is bearings or feet, and so on.
        /// </summary>
        internal ComboBox MappingModeCombo = new();
        internal ComboBox MappingUnitsCombo = new();
        internal TextBlock FirstColumnLabel = new();
        internal TextBox FirstColumnText = new();
        internal TextBlock SecondColumnLabel = new();
        internal TextBox SecondColumnText = new();
        internal TextBlock SkipRowsLabel = new();
        internal TextBox SkipRowsText = new();
        internal TextBlock PointColumnLabel = new();
        internal TextBox PointColumnText = new();
        internal Expander DatasetWarningsExpander = new();
        internal TextBlock DatasetWarningsText = new();
        internal Button PasteSourceButton = new();
        internal Button ManualDraftButton = new();
        internal Button AddPointButton = new();
        internal Button RemovePointButton = new();
        internal TextBlock ManualHintText = new();
        /// <summary>
        /// The grid's ItemsSource is bound with an empty Binding, so it shows whatever collection
        /// is the window's DataContext. Its four columns are fixed, and each cell reports
        /// exceptions from its setter as validation errors.
        /// </summary>
        internal DataGrid PointsGrid = new();
        internal Border EmptySourcePanel = new();
        internal TextBlock AreaText = new();
        internal TextBlock PerimeterText = new();
        internal TextBlock PlannedAreaText = new();
        internal Button ConfirmOcrReviewButton = new();
        internal Button ValidateButton = new();
        internal Button CreateButton = new();
        internal ComboBox CurveStartCombo = new();
        internal TextBlock CurveEndText = new();
        internal TextBox CurveCenterEastText = new();
        internal TextBox CurveCenterNorthText = new();
        internal TextBox CurveRadiusText = new();
        internal ComboBox CurveDirectionCombo = new();
        internal TextBlock CurveSummaryText = new();
        /// <summary>
        /// This button and ConfirmOcrReviewButton share ConfirmOcrReview_Click. CurveCreateButton
        /// likewise shares CreateGeo_Click with GeoButton on the Locate tab.
        /// </summary>
        internal Button CurveConfirmReviewButton = new();
        internal Button CurveCreateButton = new();
        internal TabControl LocateTabs = new();
        internal RadioButton UseDerroteroControlRadio = new();
        internal RadioButton UseManualControlRadio = new();
        internal ComboBox GeoControlPointCombo = new();
        internal TextBlock EmptyControlPointText = new();
        internal TextBox GeoControlEastText = new();
        internal TextBox GeoControlNorthText = new();
        internal TextBox GeoControlElevationText = new();
        internal Button UseSourceControlButton = new();
        internal TextBlock SelectedPointText = new();
        internal Button ClearPointButton = new();
        internal Button SelectPointButton = new();
        internal Button GeoButton = new();
        internal TextBlock PbpSharedText = new();
        internal TextBlock PbpInternalText = new();
        internal TextBlock SurveySharedText = new();
        internal TextBlock SurveyInternalText = new();
        internal TextBlock SurveyStateText = new();
        internal TextBox BaseEastText = new();
        internal TextBox BaseNorthText = new();
        internal TextBox BaseElevationText = new();
        internal Button LoadAnchorButton = new();
        internal CheckBox AlignSurveyCheck = new();
        internal Button AlignSurveyButton = new();
        internal Button SetBaseCoordinatesButton = new();
        internal TextBlock CompassViewText = new();
        /// <summary>
        /// The canvas is fixed at 360 by 360 device-independent units.
        /// </summary>
        internal Canvas CompassCanvas = new();
        internal TextBlock ProjectNorthAngleText = new();
        internal TextBlock TrueNorthAngleText = new();
        internal TextBlock NorthRelationshipText = new();
        internal TextBox TrueNorthInputText = new();
        internal Button ApplyTrueNorthButton = new();
        internal TextBox ProjectNorthRotationInputText = new();
        internal Button CaptureProjectReferenceButton = new();
        internal Button RotateProjectNorthButton = new();
        internal ComboBox ExistingTraverseCombo = new();
        internal TextBlock ExistingNumberingText = new();
        internal DataGrid ExistingPointsGrid = new();
        internal TextBox LineColorText = new();
        internal Border ColorPreview = new();
        internal TextBlock ColorPreviewText = new();
        internal TextBox LineWeightText = new();
        internal ComboBox LinePatternCombo = new();
        internal ComboBox ReferenceProjectCombo = new();
        internal TextBlock PlanCatalogSummary = new();
        internal CheckBox PlanAllCheck = new();
        /// <summary>
        /// Multiple items can be selected with extended selection, and each item is drawn by the
        /// PlanTraverseRow template.
        /// </summary>
        internal ListBox PlanTraverseList = new();
        internal ComboBox PlanModeCombo = new();
        internal ComboBox PlanLevelCombo = new();
        /// <summary>
        /// Starts at "100", the common 1:N scale when a polygon has none of its own.
        /// </summary>
        internal TextBox PlanScaleText = new();
        internal TextBox PlanLabelText = new();
        internal Button CreatePlanButton = new();
        internal Border DocumentationModePanel = new();
        internal TextBlock DocumentationModeTitle = new();
        /// <summary>
        /// This radio button is checked once its panel is built, which raises Checked and so runs
        /// DocumentationModeChanged while the window is still being constructed.
        /// </summary>
        internal RadioButton DocumentationCoordinatesRadio = new();
        internal RadioButton DocumentationPointsRadio = new();
        internal RadioButton DocumentationCompactRadio = new();
        internal CheckBox PointNamesOnlyCheck = new();
        internal StackPanel PointTextSettings = new();
        internal TextBlock PointSizeHint = new();
        internal TextBlock PointTextTypeLabel = new();
        internal ComboBox PointTextTypeCombo = new();
        internal TextBlock PointCircleDiameterLabel = new();
        /// <summary>
        /// Starts at "1.5".
        /// </summary>
        internal TextBox PointCircleDiameterText = new();
        internal CheckBox DocumentationAllViewsCheck = new();
        internal ListBox DocumentationViewList = new();
        internal TextBlock DocumentationScopeSummary = new();
        internal ComboBox AreaTypeCombo = new();
        internal ComboBox BearingTypeCombo = new();
        internal ComboBox CoordinateTypeCombo = new();
        internal CheckBox PlaceManualNorthCheck = new();
        internal ComboBox NorthTypeCombo = new();
        internal TextBox AnnotationOffsetText = new();
        internal CheckBox DocumentAllCheck = new();
        internal Button GenerateDocumentationButton = new();
        internal TextBlock TableCatalogSummary = new();
        internal ComboBox TableTraverseCombo = new();
        internal TextBlock TableNumberingText = new();
        internal CheckBox TableAllCheck = new();
        internal TextBox TableSiteText = new();
        internal CheckBox TableAdditionalCheck = new();
        internal ComboBox TableViewCombo = new();
        internal Button CreateTableButton = new();
        internal Button RegenerateTableButton = new();
        /// <summary>
        /// Sits at the top of the footer, above the status row, and holds a title, a scrolling text
        /// and a dismiss button wired to DismissOperationResult_Click.
        /// </summary>
        internal Border OperationResultBanner = new();
        internal TextBlock OperationResultTitle = new();
        internal ScrollViewer OperationResultScroll = new();
        internal TextBlock OperationResultText = new();
        internal TextBlock StatusText = new();
        internal Button LicenseButton = new();
        internal Button TrialButton = new();
        internal Button BuyLicenseButton = new();
        internal Expander ContactExpander = new();
        internal TextBlock ContactExpanderLabel = new();
        internal ContentControl ContactFooterHost = new();

        /// <summary>
        /// Steps run in this order: merge the theme, build the caption bar, header, Load, Locate,
        /// Documentation and Tables pages, then the footer. Those pieces are docked into a
        /// DockPanel, where the tabs are added last so they fill the space left over. Several
        /// "Refresh" buttons are separate instances that all call RefreshCatalog_Click, because one
        /// button cannot appear in two places. The FindResource calls for "Surface" and "BlueDark"
        /// throw if Theme.xaml is not merged before them.
        /// </summary>
        private void InitializeComponent()
        {
            // The palette and styles the window's code looks up by name, as MelteRioWindow merges them.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/" + typeof(GeoSiteWindow).Assembly.GetName().Name + ";component/UI/Theme.xaml")
            });
            StateChanged += Window_StateChanged;
            SourceInitialized += Caption_SourceInitialized;

            // Caption bar
            MinimizeWindowButton.Content = "–";
            MinimizeWindowButton.Click += MinimizeWindow_Click;
            MaximizeGlyph.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground") { Source = MaximizeWindowButton });
            MaximizeWindowButton.Content = MaximizeGlyph;
            CloseWindowButton.Content = "×";
            MaximizeWindowButton.Click += MaximizeWindow_Click;
            CloseWindowButton.Click += CloseWindow_Click;
            var titlebar = new Border
            {
                Child = LayoutRow(CaptionLogo, MinimizeWindowButton, MaximizeWindowButton, CloseWindowButton)
            };
            titlebar.MouseLeftButtonDown += Titlebar_MouseLeftButtonDown;

            // Header
            LanguageButton.Content = LanguageButtonLabel;
            LanguageButton.Click += Language_Click;
            var header = LayoutRow(HeaderLogo, DocumentText, LanguageButton);

            // Load: source import
            ImportButton.Content = "Import";
            ImportButton.Click += Import_Click;
            ClearSourceButton.Content = "Clear";
            ClearSourceButton.Click += ClearSource_Click;
            CopyImportPromptButton.Click += CopyImportPrompt_Click;
            ImportHelpExpander.Header = ImportHelpHeader;
            ImportHelpExpander.Content = LayoutColumn(SupportedSourcesText, ImportHelpText, CopyImportPromptButton);

            DatasetCombo.SelectionChanged += DatasetCombo_SelectionChanged;
            DatasetReviewPanel.Child = LayoutColumn(DatasetCombo, DatasetReviewText);

            LayoutChoices(CompactCoordinateOrder, new ComboBoxItem(), new ComboBoxItem());
            CompactCoordinateOrder.SelectionChanged += CompletionOrderChanged;
            CoordinateOrderPanel.Orientation = Orientation.Horizontal;
            CoordinateOrderPanel.Children.Add(CoordinateOrderLabel);
            CoordinateOrderPanel.Children.Add(CompactCoordinateOrder);

            for (var column = 0; column < 4; column++)
                ArrivalGroupHeader.ColumnDefinitions.Add(new ColumnDefinition());
            AddToGridColumn(ArrivalGroupHeader, ArrivalSideHeader, 0);
            AddToGridColumn(ArrivalGroupHeader, ArrivalBearingHeader, 1);
            AddToGridColumn(ArrivalGroupHeader, ArrivalDistanceHeader, 2);
            AddToGridColumn(ArrivalGroupHeader, ArrivalCoordinateHeader, 3);

            SourceRowsGrid.RowBackground = (Brush)FindResource("Surface");
            SourceRowsGrid.BeginningEdit += ArrivalBeginningEdit;
            SourceRowsGrid.AutoGeneratingColumn += SourceColumnGenerated;
            SourceRowsGrid.LayoutUpdated += SourceGridLayoutUpdated;
            var sourceTable = new Grid();
            sourceTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sourceTable.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(ArrivalGroupHeader, 0);
            Grid.SetRow(SourceRowsGrid, 1);
            Grid.SetRow(SourceTableRules, 1);
            sourceTable.Children.Add(ArrivalGroupHeader);
            sourceTable.Children.Add(SourceRowsGrid);
            sourceTable.Children.Add(SourceTableRules);
            SourceTableFrame.Child = sourceTable;

            CompleteDataButton.Click += CompleteData_Click;
            ReadHeadersButton.Click += ReadHeaders_Click;
            PointPrefixButton.Click += PointPrefix_Click;
            ApplyPointPrefixButton.Click += ApplyPointPrefix_Click;
            PointPrefixPanel.Orientation = Orientation.Horizontal;
            PointPrefixPanel.Children.Add(PointPrefixHint);
            PointPrefixPanel.Children.Add(PointPrefixText);
            PointPrefixPanel.Children.Add(ApplyPointPrefixButton);

            LayoutChoices(MappingModeCombo, "Coordinates", "Bearings and distances");
            LayoutChoices(MappingUnitsCombo, "Metres", "Feet", "Centimetres", "Millimetres");
            FirstColumnText.ToolTip = SecondColumnText.ToolTip = PointColumnText.ToolTip = "Column number (1 = first)";
            SkipRowsText.ToolTip = "Rows to skip at the top";
            AdvancedMappingControls.Children.Add(MappingModeCombo);
            AdvancedMappingControls.Children.Add(MappingUnitsCombo);
            AdvancedMappingControls.Children.Add(FirstColumnLabel);
            AdvancedMappingControls.Children.Add(FirstColumnText);
            AdvancedMappingControls.Children.Add(SecondColumnLabel);
            AdvancedMappingControls.Children.Add(SecondColumnText);
            AdvancedMappingControls.Children.Add(SkipRowsLabel);
            AdvancedMappingControls.Children.Add(SkipRowsText);
            AdvancedMappingControls.Children.Add(PointColumnLabel);
            AdvancedMappingControls.Children.Add(PointColumnText);
            AdvancedMappingControls.Children.Add(LayoutButton("Map columns", MapColumns_Click));

            ColumnMappingPanel.Header = MappingHeader;
            ColumnMappingPanel.Content = LayoutColumn(
                MappingIntro,
                SourceCellsHint,
                CoordinateOrderPanel,
                SourceTableFrame,
                LayoutRow(CompleteDataButton, ReadHeadersButton, PointPrefixButton),
                PointPrefixPanel,
                CompletionSummaryText,
                RawCellsText,
                AdvancedMappingControls);

            DatasetWarningsExpander.Header = "Warnings";
            DatasetWarningsExpander.Content = DatasetWarningsText;

            LoadScroll.PreviewMouseWheel += LoadWheel;
            LoadScroll.SizeChanged += LoadViewportSizeChanged;
            LoadScroll.Content = LayoutColumn(
                LayoutRow(ImportButton, SourceFileText, SourceStatusText, ClearSourceButton),
                ImportHelpExpander,
                DatasetReviewPanel,
                ColumnMappingPanel,
                DatasetWarningsExpander);

            // Load: points
            PasteSourceButton.Click += PasteSource_Click;
            ManualDraftButton.Click += ManualDraft_Click;
            AddPointButton.Click += AddPoint_Click;
            RemovePointButton.Click += RemovePoint_Click;
            ConfirmOcrReviewButton.Click += ConfirmOcrReview_Click;
            ValidateButton.Content = "Validate";
            ValidateButton.Click += Validate_Click;
            CreateButton.Content = "Create";
            CreateButton.Click += Create_Click;
            // The points the window edits and validates: name, number and coordinates in metres.
            PointsGrid.AutoGenerateColumns = false;
            PointsGrid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());
            foreach (var (column, property) in new[] { ("Point", "Label"), ("No.", "Number"), ("East (m)", "EastingMeters"), ("North (m)", "NorthingMeters") })
                PointsGrid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new Binding(property) { ValidatesOnExceptions = true, NotifyOnValidationError = true } });
            var pointsPage = LayoutColumn(
                LayoutRow(PasteSourceButton, ManualDraftButton, AddPointButton, RemovePointButton),
                ManualHintText,
                PointsGrid,
                EmptySourcePanel,
                LayoutRow(AreaText, PerimeterText, PlannedAreaText),
                LayoutRow(ConfirmOcrReviewButton, ValidateButton, CreateButton));

            // Load: curves
            CurveStartCombo.DisplayMemberPath = nameof(Models.SurveyPoint.DisplayId);
            CurveStartCombo.SelectionChanged += CurveStart_Changed;
            CurveCenterEastText.ToolTip = "Centre east (m)";
            CurveCenterNorthText.ToolTip = "Centre north (m)";
            CurveRadiusText.ToolTip = "Radius (m)";
            LayoutChoices(CurveDirectionCombo, "From geometry", "Counter-clockwise", "Clockwise");
            CurveConfirmReviewButton.Content = "Confirm review";
            CurveConfirmReviewButton.Click += ConfirmOcrReview_Click;
            CurveCreateButton.Content = "Create";
            CurveCreateButton.Click += CreateGeo_Click;
            var curvesPage = LayoutColumn(
                LayoutRow(CurveStartCombo, CurveEndText),
                LayoutRow(CurveCenterEastText, CurveCenterNorthText, CurveRadiusText, CurveDirectionCombo),
                LayoutRow(LayoutButton("Apply curve", ApplyCurve_Click), LayoutButton("Remove curve", RemoveCurve_Click)),
                CurveSummaryText,
                LayoutRow(LayoutButton("Validate", Validate_Click), CurveConfirmReviewButton, CurveCreateButton));

            LoadTabs.Items.Add(LayoutTab("Source", LoadScroll));
            LoadTabs.Items.Add(LayoutTab("Points", pointsPage));
            LoadTabs.Items.Add(LayoutTab("Curves", curvesPage));

            // Locate: control point and base coordinates
            UseDerroteroControlRadio.Content = "Traverse point";
            UseManualControlRadio.Content = "Manual";
            GeoControlPointCombo.DisplayMemberPath = nameof(Models.SurveyPoint.DisplayId);
            GeoControlEastText.ToolTip = BaseEastText.ToolTip = "East (m)";
            GeoControlNorthText.ToolTip = BaseNorthText.ToolTip = "North (m)";
            GeoControlElevationText.ToolTip = BaseElevationText.ToolTip = "Elevation (m)";
            UseSourceControlButton.Content = "Use source P1";
            ClearPointButton.Content = "Clear";
            SelectPointButton.Content = "Pick point";
            GeoButton.Content = "Georeference and create";
            LoadAnchorButton.Content = "Load into base point";
            AlignSurveyCheck.Content = "Also align survey point";
            AlignSurveyButton.Content = "Align survey point";
            SetBaseCoordinatesButton.Content = "Set base point";
            UseDerroteroControlRadio.Checked += GeoControlMode_Changed;
            UseManualControlRadio.Checked += GeoControlMode_Changed;
            GeoControlPointCombo.SelectionChanged += GeoControlPointCombo_SelectionChanged;
            UseSourceControlButton.Click += UseSourceControl_Click;
            ClearPointButton.Click += ClearPoint_Click;
            SelectPointButton.Click += SelectPoint_Click;
            GeoButton.Click += CreateGeo_Click;
            LoadAnchorButton.Click += LoadAnchorToBase_Click;
            AlignSurveyButton.Click += AlignSurvey_Click;
            SetBaseCoordinatesButton.Click += SetBaseCoordinates_Click;
            var controlPage = LayoutColumn(
                LayoutRow(UseDerroteroControlRadio, UseManualControlRadio),
                GeoControlPointCombo,
                EmptyControlPointText,
                LayoutRow(GeoControlEastText, GeoControlNorthText, GeoControlElevationText),
                UseSourceControlButton,
                LayoutRow(SelectedPointText, ClearPointButton, SelectPointButton),
                GeoButton,
                LayoutRow(PbpSharedText, PbpInternalText),
                LayoutRow(SurveySharedText, SurveyInternalText),
                SurveyStateText,
                LayoutRow(BaseEastText, BaseNorthText, BaseElevationText),
                LoadAnchorButton,
                LayoutRow(AlignSurveyCheck, AlignSurveyButton),
                SetBaseCoordinatesButton);

            // Locate: north
            CompassCanvas.Width = CompassCanvas.Height = 360;
            TrueNorthInputText.ToolTip = "True north angle (degrees)";
            ProjectNorthRotationInputText.ToolTip = "Project north rotation (degrees)";
            ApplyTrueNorthButton.Content = "Apply true north";
            CaptureProjectReferenceButton.Content = "Pick reference";
            RotateProjectNorthButton.Content = "Rotate project north";
            ApplyTrueNorthButton.Click += ApplyTrueNorth_Click;
            ProjectNorthRotationInputText.TextChanged += ProjectNorthRotation_TextChanged;
            CaptureProjectReferenceButton.Click += CaptureProjectReference_Click;
            RotateProjectNorthButton.Click += RotateProjectNorth_Click;
            var northPage = LayoutColumn(
                CompassViewText,
                CompassCanvas,
                LayoutRow(ProjectNorthAngleText, TrueNorthAngleText),
                NorthRelationshipText,
                LayoutRow(
                    LayoutButton("-", TrueNorthMinus_Click),
                    TrueNorthInputText,
                    LayoutButton("+", TrueNorthPlus_Click),
                    ApplyTrueNorthButton,
                    LayoutButton("Pick two points", CaptureTrueNorth_Click)),
                LayoutRow(
                    LayoutButton("-", ProjectNorthMinus_Click),
                    ProjectNorthRotationInputText,
                    LayoutButton("+", ProjectNorthPlus_Click)),
                LayoutRow(
                    LayoutButton("-90°", ProjectNorthMinus90_Click),
                    LayoutButton("0°", ProjectNorthZero_Click),
                    LayoutButton("+90°", ProjectNorthPlus90_Click)),
                LayoutRow(CaptureProjectReferenceButton, LayoutButton("Pick axis", CaptureProjectNorth_Click), RotateProjectNorthButton));

            LocateTabs.Items.Add(LayoutTab("Control", controlPage));
            LocateTabs.Items.Add(LayoutTab("North", northPage));

            // Documentation: existing traverses, line style, plans and annotation
            ExistingTraverseCombo.SelectionChanged += ExistingTraverse_Changed;
            LineColorText.ToolTip = "Line colour: #RRGGBB or R, G, B";
            LineWeightText.ToolTip = "Line weight (1–16)";
            LinePatternCombo.ToolTip = "Line pattern";
            ReferenceProjectCombo.ToolTip = "Copy the style from an open project";
            LineColorText.TextChanged += LineColor_Changed;
            ColorPreview.Child = ColorPreviewText;
            PlanAllCheck.Content = "All polygons";
            PlanTraverseList.SelectionMode = SelectionMode.Extended;
            PlanTraverseList.ItemTemplate = PlanTraverseRow();
            LayoutChoices(PlanModeCombo, "One plan per polygon", "Combined plan");
            PlanLevelCombo.ToolTip = "Plan level";
            PlanScaleText.Text = "100";
            PlanScaleText.ToolTip = "View scale 1:N (N from 1 to 10000)";
            PlanLabelText.ToolTip = "Plan name";
            CreatePlanButton.Content = "Create plans";
            PlanAllCheck.Checked += PlanScope_Changed;
            PlanAllCheck.Unchecked += PlanScope_Changed;
            PlanTraverseList.SelectionChanged += PlanSelection_Changed;
            CreatePlanButton.Click += CreatePolygonPlans_Click;

            PointTextTypeCombo.DisplayMemberPath = nameof(Models.CatalogOption.DisplayLabel);
            PointCircleDiameterText.Text = "1.5";
            DocumentationCoordinatesRadio.Checked += DocumentationModeChanged;
            DocumentationPointsRadio.Checked += DocumentationModeChanged;
            DocumentationCompactRadio.Checked += DocumentationModeChanged;
            PointTextSettings.Children.Add(PointSizeHint);
            PointTextSettings.Children.Add(PointTextTypeLabel);
            PointTextSettings.Children.Add(PointTextTypeCombo);
            PointTextSettings.Children.Add(PointCircleDiameterLabel);
            PointTextSettings.Children.Add(PointCircleDiameterText);
            DocumentationModePanel.Child = LayoutColumn(
                DocumentationModeTitle,
                LayoutRow(DocumentationCoordinatesRadio, DocumentationPointsRadio, DocumentationCompactRadio),
                PointNamesOnlyCheck,
                PointTextSettings);
            DocumentationCoordinatesRadio.IsChecked = true;

            DocumentationAllViewsCheck.Content = "All views";
            DocumentationViewList.SelectionMode = SelectionMode.Extended;
            DocumentationViewList.DisplayMemberPath = nameof(Models.CatalogOption.DisplayLabel);
            AreaTypeCombo.ToolTip = "Area text type";
            BearingTypeCombo.ToolTip = "Bearing type";
            CoordinateTypeCombo.ToolTip = "Coordinate type";
            NorthTypeCombo.ToolTip = "North symbol type";
            PlaceManualNorthCheck.Content = "Place north symbol";
            AnnotationOffsetText.ToolTip = "Annotation offset (paper mm, above 0 and up to 100)";
            GenerateDocumentationButton.Content = "Document";
            DocumentationAllViewsCheck.Checked += DocumentationScope_Changed;
            DocumentationAllViewsCheck.Unchecked += DocumentationScope_Changed;
            DocumentationViewList.SelectionChanged += DocumentationSelection_Changed;
            GenerateDocumentationButton.Click += GenerateDocumentation_Click;

            var documentationPage = new ScrollViewer
            {
                Content = LayoutColumn(
                    ExistingTraverseCombo,
                    ExistingNumberingText,
                    ExistingPointsGrid,
                    LayoutRow(
                        LayoutButton("Refresh", RefreshCatalog_Click),
                        LayoutButton("Select", SelectExisting_Click),
                        LayoutButton("Load", LoadExisting_Click)),
                    LayoutRow(LineColorText, ColorPreview),
                    LayoutRow(
                        LayoutColorPreset("#0080FF"),
                        LayoutColorPreset("#E12D39"),
                        LayoutColorPreset("#00A651"),
                        LayoutColorPreset("#000000")),
                    LayoutRow(LineWeightText, LinePatternCombo, ReferenceProjectCombo),
                    LayoutRow(
                        LayoutButton("Refresh", RefreshCatalog_Click),
                        LayoutButton("Apply style", ApplyLineStyle_Click)),
                    LayoutRow(
                        LayoutButton("Refresh", RefreshCatalog_Click),
                        LayoutButton("Refresh filters", RefreshPolygonFilters_Click)),
                    PlanCatalogSummary,
                    PlanAllCheck,
                    PlanTraverseList,
                    LayoutRow(PlanModeCombo, PlanLevelCombo, PlanScaleText, PlanLabelText),
                    CreatePlanButton,
                    DocumentationModePanel,
                    LayoutRow(
                        LayoutButton("Refresh", RefreshCatalog_Click),
                        LayoutButton("Active view", DocumentationActiveView_Click)),
                    DocumentationAllViewsCheck,
                    DocumentationViewList,
                    DocumentationScopeSummary,
                    LayoutRow(AreaTypeCombo, BearingTypeCombo, CoordinateTypeCombo),
                    LayoutRow(PlaceManualNorthCheck, NorthTypeCombo),
                    AnnotationOffsetText,
                    DocumentAllCheck,
                    LayoutRow(LayoutButton("Refresh", RefreshCatalog_Click), GenerateDocumentationButton))
            };

            // Tables
            TableTraverseCombo.SelectionChanged += TableTraverse_Changed;
            TableTraverseCombo.ToolTip = "Polygon";
            TableAllCheck.Content = "All polygons";
            TableSiteText.ToolTip = "Site name on the table";
            TableAdditionalCheck.Content = "Additional view";
            TableViewCombo.ToolTip = "Table view";
            CreateTableButton.Content = "Create tables";
            RegenerateTableButton.Content = "Regenerate tables";
            TableAllCheck.Checked += TableScope_Changed;
            TableAllCheck.Unchecked += TableScope_Changed;
            CreateTableButton.Click += GenerateConstructionTables_Click;
            RegenerateTableButton.Click += RegenerateConstructionTables_Click;
            var tablesPage = LayoutColumn(
                LayoutButton("Refresh", RefreshCatalog_Click),
                TableCatalogSummary,
                TableTraverseCombo,
                TableNumberingText,
                TableAllCheck,
                TableSiteText,
                TableAdditionalCheck,
                TableViewCombo,
                LayoutRow(CreateTableButton, RegenerateTableButton));

            MainTabs.Items.Add(LayoutTab("Load", LoadTabs));
            MainTabs.Items.Add(LayoutTab("Locate", LocateTabs));
            MainTabs.Items.Add(LayoutTab("Documentation", documentationPage));
            MainTabs.Items.Add(LayoutTab("Tables", tablesPage));

            // Footer
            OperationResultScroll.Content = OperationResultText;
            OperationResultBanner.Child = LayoutColumn(
                OperationResultTitle,
                OperationResultScroll,
                LayoutButton("×", DismissOperationResult_Click));
            LicenseButton.Background = (Brush)FindResource("BlueDark");
            LicenseButton.Click += License_Click;
            TrialButton.Click += Trial_Click;
            BuyLicenseButton.Click += BuyLicense_Click;
            ContactExpander.Header = ContactExpanderLabel;
            ContactExpander.Content = ContactFooterHost;
            var footer = LayoutColumn(
                OperationResultBanner,
                LayoutRow(StatusText, LicenseButton, TrialButton, BuyLicenseButton, ContactExpander));

            var root = new DockPanel();
            DockPanel.SetDock(titlebar, Dock.Top);
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(titlebar);
            root.Children.Add(header);
            root.Children.Add(footer);
            root.Children.Add(MainTabs);

            WindowFrame.Child = root;
            Content = WindowFrame;
            Window_StateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stacks the children top to bottom in the order given.
        /// </summary>
        private static StackPanel LayoutColumn(params UIElement[] children) => LayoutStack(Orientation.Vertical, children);

        /// <summary>
        /// Lays the children out left to right in the order given.
        /// </summary>
        private static StackPanel LayoutRow(params UIElement[] children) => LayoutStack(Orientation.Horizontal, children);

        /// <summary>
        /// Adds the children in array order to a new StackPanel. An empty array gives an empty
        /// panel, and a child that already has a parent makes Add throw.
        /// </summary>
        private static StackPanel LayoutStack(Orientation orientation, UIElement[] children)
        {
            var panel = new StackPanel { Orientation = orientation };
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Content may be null, as the colour presets pass it. Each call makes a new button, so the
        /// same handler can be reused across many buttons.
        /// </summary>
        private static Button LayoutButton(object? content, RoutedEventHandler handler)
        {
            var button = new Button { Content = content };
            button.Click += handler;
            return button;
        }

        /// <summary>A combo's fixed choices, read by position; the first is chosen.</summary>
        private static void LayoutChoices(ComboBox combo, params object[] choices)
        {
            foreach (var choice in choices)
                combo.Items.Add(choice);
            // Selecting index 0 raises SelectionChanged only for handlers already attached.
            // InitializeComponent calls this before attaching any handler, so no handler runs
            // during the build. With no choices, index 0 does not exist and the call throws.
            combo.SelectedIndex = 0;
        }

        /// <summary>A colour preset: its Tag holds the colour text LineColorText takes, and it shows that colour.</summary>
        private Button LayoutColorPreset(string hex)
        {
            var button = LayoutButton(null, ColorPreset_Click);
            // Tag and ToolTip both hold the same text, for example "#E12D39". The Tag is the value
            // the click handler can hand to LineColorText.
            button.Tag = button.ToolTip = hex;
            button.Width = 28;
            // BrushConverter parses the hex text into a SolidColorBrush. "#000000" gives a black
            // swatch, and text it cannot parse throws here.
            button.Background = (Brush)new BrushConverter().ConvertFromString(hex)!;
            return button;
        }

        /// <summary>
        /// A polygon in the plan list: its label, its own scale and a preset combo (first item without Tag,
        /// the others with the scale text in Tag) that PlanScalePreset_Changed copies into ViewScale.
        /// </summary>
        private DataTemplate PlanTraverseRow()
        {
            // FrameworkElementFactory builds a template that the list turns into a fresh
            // StackPanel, TextBox and ComboBox for each polygon.
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(Models.ExistingTraverse.DisplayLabel)));
            row.AppendChild(label);
            var scale = new FrameworkElementFactory(typeof(TextBox));
            // Because it updates on PropertyChanged, every keystroke writes straight to ViewScale
            // instead of waiting for the box to lose focus.
            scale.SetBinding(TextBox.TextProperty, new Binding(nameof(Models.ExistingTraverse.ViewScale)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            scale.SetValue(FrameworkElement.MinWidthProperty, 48.0);
            scale.SetValue(FrameworkElement.ToolTipProperty, "This polygon's scale 1:N (blank: the common scale)");
            row.AppendChild(scale);
            var presets = new FrameworkElementFactory(typeof(ComboBox));
            // The handler is attached through the factory, so the combo generated for every row
            // reports to the same PlanScalePreset_Changed method.
            presets.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(PlanScalePreset_Changed));
            foreach (var preset in new[] { "", "100", "200", "250", "500", "1000" })
            {
                var item = new FrameworkElementFactory(typeof(ComboBoxItem));
                // An empty preset is shown as "Scale", and "250" is shown as "1:250". Only the
                // non-empty presets get a Tag, so the first item carries no scale.
                item.SetValue(ContentControl.ContentProperty, preset.Length == 0 ? "Scale" : "1:" + preset);
                if (preset.Length > 0) item.SetValue(FrameworkElement.TagProperty, preset);
                presets.AppendChild(item);
            }
            // Each row starts on the untagged "Scale" item, so nothing is copied into ViewScale
            // until the user picks a real preset.
            presets.SetValue(Selector.SelectedIndexProperty, 0);
            row.AppendChild(presets);
            return new DataTemplate { VisualTree = row };
        }

        /// <summary>
        /// Wraps content in a TabItem with a plain-text header. The content can be a whole page or
        /// a nested TabControl such as LoadTabs.
        /// </summary>
        private static TabItem LayoutTab(string header, object content) => new() { Header = header, Content = content };

        private static void AddToGridColumn(Grid grid, UIElement element, int column)
        {
            // Sets the attached column before adding the element. A column index beyond the grid's
            // defined columns is placed in the last column.
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
