/*
 * Checks that true-north rotation and project base coordinates change a georeferenced project
 * without moving its control point. It also checks how requests to turn project north pass to
 * Revit's own command. Allowed turns are posted as a command, and the rotate dialog is answered
 * automatically. Release runs in finally so the command's state does not carry over to other
 * tests.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

[Collection("GeoSite session")]
public class GeoreferenceTests
{
    [Fact]
    public void BaseCoordinatesAndTrueNorthMoveTheProjectAroundItsControlPoint()
    {
        var doc = PropertyLineTests.Project();
        PropertyLineTests.Georeference(doc, PropertyLineTests.Lot());
        GeoSiteSession.SynchronizeDocument(doc);
        var control = doc.ActiveProjectLocation.GetProjectPosition(GeographicControlService.InternalPoint(doc));

        ProjectNorthService.ApplyTrueNorthRotation(doc, 15);
        var state = ProjectStateService.Read(doc);
        Assert.Equal(45, state.TrueNorthAngleDegrees, 6);
        var after = doc.ActiveProjectLocation.GetProjectPosition(GeographicControlService.InternalPoint(doc));
        // The control point's shared east and north values, rounded to six places, stay the same
        // across the rotation, so the project turns about that point.
        Assert.Equal(Math.Round(control.EastWest, 6), Math.Round(after.EastWest, 6));
        Assert.Equal(Math.Round(control.NorthSouth, 6), Math.Round(after.NorthSouth, 6));

        using (var tx = new Transaction(doc, "base"))
        {
            tx.Start();
            SharedCoordinatesService.SetProjectBaseCoordinates(doc, 100, 200, 3);
            tx.Commit();
        }
        state = ProjectStateService.Read(doc);
        Assert.Equal((100.0, 200.0, 3.0), (Math.Round(state.ProjectBaseEastingMeters, 6), Math.Round(state.ProjectBaseNorthingMeters, 6), Math.Round(state.ProjectBaseElevationMeters, 6)));
        // Setting base coordinates leaves the true-north angle as it was after the rotation.
        Assert.Equal(45, state.TrueNorthAngleDegrees, 6);
    }

    [Fact]
    public void ProjectNorthIsTurnedByRevitsOwnCommandInQuarterTurnsFromAProjectNorthPlan()
    {
        var app = new UIApplication(PropertyLineTests.Project());
        var doc = app.ActiveUIDocument!.Document;
        Assert.Contains("múltiplos de 90", Assert.Throws<InvalidOperationException>(() => NativeProjectNorthCommand.Rotate(app, 45)).Message);
        // A full turn of 360 is accepted, and the message shows a 0° turn.
        Assert.Contains("0°", NativeProjectNorthCommand.Rotate(app, 360));
        doc.ActiveView.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH).Set(1);
        Assert.Contains("Norte real", Assert.Throws<InvalidOperationException>(() => NativeProjectNorthCommand.Rotate(app, 90)).Message);
        // None of the three calls above posted a command: two were refused, and the 360 turn came
        // to zero.
        Assert.Empty(app.Posted);

        doc.ActiveView.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH).Set(0);
        // PLAN_VIEW_NORTH is back at 0, so the view is a project-north plan, which is the only
        // case where a turn of -90 is posted.
        try
        {
            NativeProjectNorthCommand.Rotate(app, -90);
            Assert.Equal(PostableCommand.RotateProjectNorth, app.Posted.Single().Command);
            // While the posted rotation is held, Align is refused. The rotate dialog that then
            // appears is answered with 1002.
            Assert.Throws<InvalidOperationException>(() => NativeProjectNorthCommand.Align(app));
            var dialog = new TaskDialogShowingEventArgs("TaskDialog_Rotate_Project");
            app.ShowDialog(dialog);
            Assert.Equal(1002, dialog.Result);
        }
        finally { NativeProjectNorthCommand.Release(); }
    }
}
