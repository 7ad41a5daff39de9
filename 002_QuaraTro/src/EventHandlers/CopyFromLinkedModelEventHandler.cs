/*
 * Runs the copy-from-linked-model project setup inside Revit when its external event is raised,
 * building title blocks, levels, views and sheets in the active document from a
 * ProjectSetupInstance. RunApp inserts a Heartbeat row and starts a 500 ms timer. Each tick stamps
 * LastHeartbeat; if CancelEventSent has been set on that row, the tick acknowledges the cancel and
 * stops the timer. RunSetup walks a fixed sequence of steps, mostly in separate transactions, and
 * calls CheckCancel between them, which throws once the timer is stopped. The instance, heartbeat
 * id and timer are static, so the timer thread and the setup code share them.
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
    public class CopyFromLinkedModelEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by Execute and read by both the timer callback and RunSetup; it is replaced on each
        /// run.
        /// </summary>
        public static ProjectSetupInstance ProjectSetupInstance;
        public static long HeartbeatId { get; set; }
        /// <summary>
        /// Also serves as the cancel flag: its Enabled state goes false when the callback sees a
        /// cancel request.
        /// </summary>
        private static Timer _heartbeat;

        /// <summary>
        /// Must only be called after RunApp has created _heartbeat. It would also throw after a
        /// normal Stop, so it is not called once RunSetup returns.
        /// </summary>
        public static void CheckCancel()
        {
            
            if (!_heartbeat.Enabled)
            {
                throw new Exception("Copy Operation Cancelled By User\n");
            }
        }
            
        /// <summary>
        /// Runs on a timer thread every 500 ms. The timestamp update matches rows by instance id,
        /// while the cancel check reads the single row saved under HeartbeatId. After a cancel, it
        /// stores both acknowledgement flags in that row before stopping the timer.
        /// </summary>
        private void heartbeat_Elapsed(object sender, EventArgs e)
        {
            
            using (var db = AppBar.HeartbeatDbFactory.Open())
            {
                db.UpdateOnly(() => new Heartbeat { LastHeartbeat = DateTime.Now },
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


        /// <summary>
        /// Fetches the latest stored ProjectSetupInstance on every raise of the event, so any
        /// earlier run's instance is replaced.
        /// </summary>
        public void Execute(UIApplication app)
        {
            ProjectSetupInstance = ProjectSetupInstance.GetLatest();
            ProjectSetupInstance.SendLogEntry();

            RunApp(app);


        }


        private void RunApp(UIApplication uiApplication)
        {

            // A fresh timer is built for each run. Until Start is called its Enabled flag is
            // false, so CheckCancel would treat it as a cancel.
            _heartbeat = new Timer(500);
            _heartbeat.Elapsed += heartbeat_Elapsed;


            try
            {
                using (var db = AppBar.HeartbeatDbFactory.Open())
                {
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
                    // Save fills heartbeat.Id. HeartbeatId must be set before the timer starts,
                    // because heartbeat_Elapsed loads the row by that id.
                    db.Save(heartbeat);
                    HeartbeatId = heartbeat.Id;
                }

                _heartbeat.Start();
            
                RunSetup(uiApplication);

                _heartbeat.Stop();
            }
            catch (Exception e)
            {
                // Cancellation and every other failure end here, after leaving RunSetup rolled back
                // any transaction it left open, and the exception is shown, not rethrown.
                // Reloading covers the case where UnloadSourceModels had already run.
                _heartbeat.Stop();

                ProjectSetupInstance.ReloadSourceModels();
                TaskDialog.Show(GetName(), e.Message);
            }
        }




        private void RunSetup(UIApplication app)
        {

            Document revitDoc = app.ActiveUIDocument.Document;

            ProjectSetupInstance.ConfigureDocs(revitDoc);

            // Progress goes 2, 6, 10, then 98, then complete, and each UpdateProgress call is
            // paired with Save. Title blocks are copied while no transaction of this method is
            // open.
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

            // These checks sit inside the open levels transaction. A cancel here discards the
            // level work already done in it, because the transaction is never committed.
            CheckCancel();

            ProjectSetupInstance.LoadFamiliesAndLevels();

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
            // View plans for the copy are created, and the source models unloaded, with no
            // transaction of this method open around them.
            ProjectSetupInstance.CreateProjectSetupViewPlansForCopy();

            CheckCancel();
            ProjectSetupInstance.UnloadSourceModels();

            using Transaction trxS =
                new Transaction(app.ActiveUIDocument.Document);
            trxS.Start("Creating New Sheets");

            CheckCancel();
            // Sheets and views are created while the source models are unloaded.
            ProjectSetupInstance.CopyCreateSheets();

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

            // Source models are reloaded before the show-title reset. The document is then
            // regenerated inside that transaction before it commits.
            ProjectSetupInstance.ReloadSourceModels();

            using Transaction trxShowTitle =
                new Transaction(app.ActiveUIDocument.Document);
            trxShowTitle.Start("Reset Show Title Properties");
            ProjectSetupInstance.ResetShowTitleProperties();
            ProjectSetupInstance.TargetDoc.Regenerate();
            trxShowTitle.Commit();

            // Reached only when no step threw; a cancel or any error skips it.
            ProjectSetupInstance.UpdateProgressComplete();

        }


        /// <summary>
        /// Also used as the caption of the dialog that reports a failure or cancel.
        /// </summary>
        public string GetName()
        {
            return "Copy From Linked Model";
        }

    }

}
