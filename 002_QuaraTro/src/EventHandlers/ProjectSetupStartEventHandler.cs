/*
 * Runs the main project setup in Revit when its external event is raised. It creates view
 * templates, view family types, levels, source data, view plans, sheets and views in the active
 * document from the latest ProjectSetupInstance. A Heartbeat row in the database carries the run's
 * status: a 500 ms timer refreshes LastHeartbeat, and when CancelEventSent appears it marks the
 * cancel received and stops itself. RunSetup then throws at its next CheckCancel, and RunApp
 * reloads the source models and shows the message. The steps match the copy-from-linked-model
 * handler except for the calls that create view plans and sheets.
 */
using System;
using System.IO;
using System.Timers;
using QuaraTro.Commands;
using QuaraTro.Helpers;
using QuaraTro.Models;
using ServiceStack.OrmLite;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QuaraTro.EventHandlers
{
    [Transaction(TransactionMode.Manual)]
    public class ProjectSetupStartEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Static, so the timer callback running on another thread reads the same instance that
        /// Execute loaded.
        /// </summary>
        public static ProjectSetupInstance ProjectSetupInstance;
        public static long HeartbeatId { get; set; }
        /// <summary>
        /// CheckCancel tests this timer's Enabled flag. Only the callback's cancel path and RunApp
        /// stop it.
        /// </summary>
        private static Timer _heartbeat;

        public static bool CancelOperation;

        /// <summary>
        /// Depends on RunApp having created the timer. A disabled timer, whether stopped by a
        /// cancel or never started, makes it throw.
        /// </summary>
        public static void CheckCancel()
        {
            if (!_heartbeat.Enabled)
            {
                throw new Exception("Project Cancelled By User\n");
            }
        }

        /// <summary>
        /// Each tick opens its own connection. For example, once CancelEventSent is true in the
        /// row, the next tick (within about 500 ms) sets CancelEventReceived and
        /// CanSafelyStopHeartbeat, saves the row and stops the timer, so the following CheckCancel
        /// throws.
        /// </summary>
        private void heartbeat_Elapsed(object sender, EventArgs e)
        {
            using (var db = AppBar.HeartbeatDbFactory.Open())
            {
                db.UpdateOnly(() => new Heartbeat {LastHeartbeat = DateTime.Now},
                    h => h.ProjectSetupInstanceId == ProjectSetupInstance.ProjectSetupInstanceId.ToString());

                var heartbeat = db.LoadSingleById<Heartbeat>(HeartbeatId);

                if (heartbeat.CancelEventSent)
                {
                    heartbeat.CancelEventReceived = true;
                    heartbeat.CanSafelyStopHeartbeat = true;
                    db.Save(heartbeat);
                    var t = sender as Timer;
                    t.Stop();
                }

            }

        }


        public void Execute(UIApplication app)
        {
            // The latest stored instance is fetched on every raise of the event, replacing the one
            // from any earlier run.
            ProjectSetupInstance = ProjectSetupInstance.GetLatest();
            ProjectSetupInstance.SendLogEntry();

            RunApp(app);


        }


        private void RunApp(UIApplication uiApplication)
        {

            // Built here so every run starts with a fresh, stopped 500 ms timer whose Enabled flag
            // stays false until Start.
            _heartbeat = new Timer(500);
            _heartbeat.Elapsed += heartbeat_Elapsed;


            try
            {
                using (var db = AppBar.HeartbeatDbFactory.Open())
                {
                    // The row starts with every cancel flag false and ProjectSetupStarted set to
                    // true.
                    var heartbeat = new Heartbeat
                    {
                        ProjectSetupInstanceId = ProjectSetupInstance.ProjectSetupInstanceId.ToString(),
                        ProjectName = Path.GetFileName(ProjectSetupInstance.TargetRevitFile),
                        CancelEventSent = false,
                        CancelEventReceived = false,
                        LastHeartbeat = DateTime.Now,
                        CanSafelyStopHeartbeat = false,
                        ProjectSetupStarted = true
                    };
                    // Save assigns heartbeat.Id. It is stored before the timer starts, because
                    // heartbeat_Elapsed loads by it.
                    db.Save(heartbeat);
                    HeartbeatId = heartbeat.Id;
                }

                _heartbeat.Start();
            
                RunSetup(uiApplication);

                _heartbeat.Stop();

            }
            catch (Exception e)
            {
                // Leaving RunSetup rolled back any transaction it left open. Reloading restores
                // source models that may have been unloaded before the failure or cancel, then the
                // user is told why the setup stopped.
                _heartbeat.Stop();

                ProjectSetupInstance.ReloadSourceModels();
                TaskDialog.Show(GetName(), e.Message);
            }

        }




        private void RunSetup(UIApplication app)
        {

            Document revitDoc = app.ActiveUIDocument.Document;

            ProjectSetupInstance.ConfigureDocs(revitDoc);

            // Progress rises 2, 6, 10, 98 and then complete, and each step is paired with Save.
            // Title blocks are copied while no transaction of this method is open.
            ProjectSetupInstance.UpdateProgress("Loading titleblocks...", 2);
            ProjectSetupInstance.Save();
            ProjectSetupInstance.CopyTitleBlocks();

            using Transaction trx1 = new Transaction(app.ActiveUIDocument.Document);
            trx1.Start("Create duplicate view templates");
            ProjectSetupInstance.GetOrCreateBlankViewPlanTemplate();
            trx1.Commit();

            using Transaction trx2 = new Transaction(app.ActiveUIDocument.Document);
            trx2.Start("Create family view types");

            ProjectSetupInstance.CreateViewFamilyTypes();

            trx2.Commit();

            CheckCancel();

            using Transaction trxL =
                new Transaction(app.ActiveUIDocument.Document);
            trxL.Start("Duplicate Levels");
            // Failures raised in the levels transaction pass through WarningSwallower before Revit
            // handles them.
            FailureHandlingOptions failOpt = trxL.GetFailureHandlingOptions();
            failOpt.SetFailuresPreprocessor(new WarningSwallower());
            trxL.SetFailureHandlingOptions(failOpt);

        
            ProjectSetupInstance.UpdateProgress("Loading project levels...", 6);
            ProjectSetupInstance.Save();

            CheckCancel();

            ProjectSetupInstance.LoadFamiliesAndLevels();

            // A cancel caught here throws while trxL is still open, so the levels it duplicated
            // are not committed.
            CheckCancel();

            ProjectSetupInstance.Save();

            CheckCancel();

            trxL.Commit();

            using var trxT = new Transaction(app.ActiveUIDocument.Document);
            trxT.Start("Load Source Data");

            ProjectSetupInstance.UpdateProgress("Loading sheets & data...", 10);
            ProjectSetupInstance.Save();

            CheckCancel();


            ProjectSetupInstance.LoadSourceData();

            CheckCancel();
        
            trxT.Commit();

            CheckCancel();
            // Creating view plans and unloading source models happen between transactions, with
            // none of this method's transactions open around them.
            ProjectSetupInstance.CreateProjectSetupViewPlans();

            CheckCancel();
            ProjectSetupInstance.UnloadSourceModels();

            using Transaction trxS =
                new Transaction(app.ActiveUIDocument.Document);
            trxS.Start("Creating New Sheets");

            CheckCancel();
            // Sheets and views are built while the source models are unloaded.
            ProjectSetupInstance.CreateSheets();

            CheckCancel();

            trxS.Commit();

            using Transaction trxV =
                new Transaction(app.ActiveUIDocument.Document);
            trxV.Start("Create Vew Views");

            CheckCancel();
            ProjectSetupInstance.CreateViews();

            CheckCancel();

            trxV.Commit();

            ProjectSetupInstance.UpdateProgress("Almost done. Wrapping up.", 98);
            ProjectSetupInstance.Save();

            // Reloading comes before the show-title reset, which regenerates TargetDoc before
            // committing.
            ProjectSetupInstance.ReloadSourceModels();

            using Transaction trxShowTitle =
                new Transaction(app.ActiveUIDocument.Document);
            trxShowTitle.Start("Reset Show Title Properties");
            ProjectSetupInstance.ResetShowTitleProperties();
            ProjectSetupInstance.TargetDoc.Regenerate();
            trxShowTitle.Commit();

            // Skipped whenever any step throws, including on a cancel.
            ProjectSetupInstance.UpdateProgressComplete();

        }


        /// <summary>
        /// Used as the caption of the dialog that reports a failure or cancel.
        /// </summary>
        public string GetName()
        {
            return "Run Project Setup";
        }

    }


}
