/*
 * Shows the sub-line items for one work name id and date, lets the user enter done quantities, and
 * submits the new ones to SQL Server in a single transaction. OnCreate reads the user id from
 * shared preferences and the work name id and date from the intent, then binds the list view.
 * OnCreateOptionsMenu runs the verification checks, which also load the rows into the static
 * production list and its adapter, and shows the save and submit items only while entry is still
 * open. Submitting walks that shared list on a worker thread and posts each dialog back through
 * RunOnUiThread. Loading assumes listProduction has already been set by OnCreate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using static System.String;
using App = Android.App.Application;
using Dialog = Android.App.Dialog;

namespace IxteDex
{
    [Activity(Label =  "Production Status Entry", Theme = "@style/MyTheme.Base", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class ProductionEntryActivity : AppCompatActivity
    {
        /// <summary>
        /// Used for every read in this screen: each call names a stored procedure and a Hashtable
        /// of parameters, and the code reads the returned table's rows. Built in OnCreate from two
        /// string resources.
        /// </summary>
        GPSLibrary_Android.ClassGPS clsGPS;
        int userid;
        /// <summary>
        /// Both come from the launching intent and are passed unchanged to every stored procedure
        /// call, reads and writes alike.
        /// </summary>
        string wnid, wdate;
        /// <summary>
        /// Taken from the first row of the verification queries; cntsubmitted_pro is later compared
        /// with the number of loaded rows to decide whether every row is already submitted.
        /// </summary>
        int cntverified_att=0, cntverified_pro=0, cntsubmitted_pro=0;
        /// <summary>
        /// enablesavemenu drives the visibility of both the save and submit items. Once
        /// submittednow is true, GetSubLineItemForStatusEntry no longer shows its "already
        /// submitted" alert, so only one blocking message appears.
        /// </summary>
        bool enablesavemenu = false, submittednow = false;
        /// <summary>
        /// Static, so the list is shared rather than held per instance; each successful load
        /// replaces it with a new list, and both the adapter and the submit loop read from it.
        /// </summary>
        public static List<Class_Production> production { get; private set; }
        ListView listProduction;
        /// <summary>
        /// Created once in OnCreate as a non-cancellable dialog and reused by every load and
        /// submit, which only change its message.
        /// </summary>
        Android.App.AlertDialog.Builder progress;
        Android.App.AlertDialog progressDialog;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            progress = new Android.App.AlertDialog.Builder(this);
            progressDialog = progress.Create();
            progressDialog.SetCancelable(false);
            progressDialog.SetCanceledOnTouchOutside(false);
            progressDialog.SetTitle("Please wait...");
            progressDialog.SetIcon(Resource.Drawable.Loading);

            var gpsweburl = this.Resources.GetString(Resource.String.WebPage);
            var gpsapikey = this.Resources.GetString(Resource.String.Key);
            clsGPS = new GPSLibrary_Android.ClassGPS(gpsweburl, gpsapikey);
            ISharedPreferences MyData = Application.Context.GetSharedPreferences("QUAREBEX", FileCreationMode.Private);
            userid = MyData.GetInt("_ui", 0);
            wnid = Intent.GetStringExtra("_wnid");
            wdate = Intent.GetStringExtra("_wdate");

            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ProductionEntry);
            progressDialog.SetMessage("Loading...");
            progressDialog.Show();

            // The thread only posts three actions to the UI thread, where they run in the order
            // posted: find the list view, let views inside the rows take focus (needed for
            // editable fields inside list items), then hide the dialog.
            System.Threading.Thread thDown = new System.Threading.Thread(new System.Threading.ThreadStart(delegate
            {
                RunOnUiThread(() => listProduction = FindViewById<ListView>(Resource.Id.listProduction));
                RunOnUiThread(() => listProduction.ItemsCanFocus = true);
                RunOnUiThread(() => progressDialog.Hide());
            })); thDown.Start();
        }
        /// <summary>
        /// Returns true only when entry is allowed. It checks production verification first and
        /// attendance verification second. In either blocked case it shows an alert, still loads
        /// the rows so they can be viewed, and returns false. Otherwise it returns the result of
        /// the load. Both queries are read at Rows[0], so an empty result table throws an
        /// exception.
        /// </summary>
        bool IsAttendanceSubmitted()
        {
            var builderM = new Android.App.AlertDialog.Builder(this);
            var alertDialog = builderM.Create();
            alertDialog.SetIcon(Resource.Drawable.Question);
            Hashtable htparms = new Hashtable();
            htparms.Add("@WorkNameId", wnid);
            htparms.Add("@WorkDate", wdate);
            var dtVerifyPro = clsGPS.GetDataTable("app_IsProductionVerified", htparms);
            // The values go through ToString before Convert.ToInt32, so a DBNull becomes an empty
            // string and throws a FormatException.
            cntverified_pro = Convert.ToInt32(dtVerifyPro.Rows[0]["Verified"].ToString());
            cntsubmitted_pro = Convert.ToInt32(dtVerifyPro.Rows[0]["Submitted"].ToString());
            if (cntverified_pro > 0)
            {
                // Set before loading so that GetSubLineItemForStatusEntry skips its own alert and
                // the user sees only this one.
                submittednow = true;
                alertDialog.SetTitle("Invalid Operation");
                alertDialog.SetMessage("Production Status has been verfied for this date. Hence, can not be modified.");
                alertDialog.SetButton("OK", (s, ev) => {
                    alertDialog.Hide();
                });
                alertDialog.Show();
                GetSubLineItemForStatusEntry();
                return false;
            }
            else
            {
                // The attendance procedure takes the same date, but under the name @AttDate.
                htparms = new Hashtable();
                htparms.Add("@WorkNameId", wnid);
                htparms.Add("@AttDate", wdate);
                var dtVerifyAtt = clsGPS.GetDataTable("app_IsAttendanceSubmitted", htparms);
                cntverified_att = Convert.ToInt32(dtVerifyAtt.Rows[0]["Verified"].ToString());
                if (cntverified_att > 0)
                {
                    submittednow = true;
                    alertDialog.SetTitle("Invalid Operation");
                    alertDialog.SetMessage("Attendance has already been verified for this date. Hence, production status can not be modified.");
                    alertDialog.SetButton("OK", (s, ev) =>
                    {
                        alertDialog.Hide();
                    });
                    alertDialog.Show();
                    GetSubLineItemForStatusEntry();
                    return false;
                }
            }
            return GetSubLineItemForStatusEntry();
        }
        /// <summary>
        /// Loads the rows, replaces the shared list and the adapter, and returns true only when
        /// rows exist and not all of them are submitted. Example: 5 rows with cntsubmitted_pro at 5
        /// returns false; with cntsubmitted_pro at 3 it returns true. With zero rows it returns
        /// false and leaves the previous list and adapter in place.
        /// </summary>
        bool GetSubLineItemForStatusEntry()
        {
            var builderM = new Android.App.AlertDialog.Builder(this);
            var alertDialog = builderM.Create();
            alertDialog.SetIcon(Resource.Drawable.Question);

            Hashtable htparms = new Hashtable();
            htparms.Add("@WorkNameId", wnid);
            htparms.Add("@WorkDate", wdate);
            var dtSubLines = clsGPS.GetDataTable("app_GetSubLineItemForStatusEntry", htparms);
            if (dtSubLines.Rows.Count > 0)
            {
                List<Class_Production> list = new List<Class_Production>();
                foreach (System.Data.DataRow dr in dtSubLines.Rows)
                {
                    // _WorkDoneQty and WorkDoneQty start from the same column. _WorkDoneQty keeps
                    // the loaded value so that submit can find the rows that had nothing recorded
                    // yet, and WorkDoneQty is the value that gets sent.
                    list.Add(new Class_Production
                    {
                        SubLineItemId = Convert.ToInt32(dr["SubLineItemId"].ToString()),
                        SubLineItemNo = Convert.ToInt32(dr["SubLineItemNo"].ToString()),
                        SubLineItem = dr["SubLineItem"].ToString(),
                        UOM = dr["UOM"].ToString(),
                        TargetQty = Convert.ToDecimal(dr["TargetQty"].ToString()),
                        DoneQty = Convert.ToDecimal(dr["DoneQty"].ToString()),
                        _WorkDoneQty = Convert.ToDecimal(dr["WorkDoneQty"].ToString()),
                        WorkDoneQty = Convert.ToDecimal(dr["WorkDoneQty"].ToString()),
                        BalanceQty = Convert.ToDecimal(dr["BalanceQty"].ToString()),
                        Remarks = dr["Remarks"].ToString(),
                        isVerify = false
                    });
                }
                production = list;
                ProductionAdapter adapter = new ProductionAdapter(production);
                listProduction.Adapter = adapter;

                // cntsubmitted_pro is set only by IsAttendanceSubmitted, so a reload from the save
                // item compares against the count from the last check.
                if (cntsubmitted_pro == dtSubLines.Rows.Count)
                {
                    if (!submittednow)
                    {
                        alertDialog.SetTitle("Invalid Operation");
                        alertDialog.SetMessage("Production Status has already been submitted for this date and can not be changed.");
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        alertDialog.Show();
                    }
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns at once; the menu is inflated later by the posted actions, which run in order,
        /// so enablesavemenu is set before the visibility of both items is applied.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            progressDialog.SetMessage("Loading...");
            progressDialog.Show();
            new System.Threading.Thread(new System.Threading.ThreadStart(delegate {
                RunOnUiThread(() => enablesavemenu = IsAttendanceSubmitted());
                RunOnUiThread(() => MenuInflater.Inflate(Resource.Menu.AuditorEntryMenu, menu));
                RunOnUiThread(() => menu.FindItem(Resource.Id.action_save).SetVisible(enablesavemenu));
                RunOnUiThread(() => menu.FindItem(Resource.Id.action_submit).SetVisible(enablesavemenu));
                RunOnUiThread(() => progressDialog.Hide());
            })).Start();
            return base.OnCreateOptionsMenu(menu);
        }
        /// <summary>
        /// Save reloads the rows from the server and replaces the list, along with any edits in it
        /// that were not submitted. Submit first asks for confirmation and runs
        /// SubmitProductionStatus only on YES.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            var builderM = new Android.App.AlertDialog.Builder(this);
            var alertDialog = builderM.Create();
            alertDialog.SetIcon(Resource.Drawable.Question);
            switch (item.ItemId)
            {
                case Resource.Id.action_save:
                    progressDialog.SetMessage("Loading...");
                    progressDialog.Show();
                    System.Threading.Thread thDown = new System.Threading.Thread(new System.Threading.ThreadStart(delegate
                    {
                        RunOnUiThread(() => GetSubLineItemForStatusEntry());
                        RunOnUiThread(() => progressDialog.Hide());
                    })); thDown.Start();
                    break;
                case Resource.Id.action_submit:
                    alertDialog.SetTitle("Confirm");
                    alertDialog.SetMessage("Do you want to continue ?");
                    alertDialog.SetButton("YES", (s, ev) =>
                    {
                        alertDialog.Hide();
                        SubmitProductionStatus();
                    });
                    alertDialog.SetButton2("NO", (c, ev) =>
                    {
                        alertDialog.Hide();
                    });
                    alertDialog.Show();
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }
        /// <summary>
        /// Runs on a worker thread. It opens one connection and one transaction, then calls the
        /// insert/update procedure once for each eligible row and stops at the first reply other
        /// than "s". It commits only when the last reply is "s". Example: rows A (loaded 0, entered
        /// 4), B (loaded 2, entered 5) and C (loaded 0, entered 0): only A is sent, and a reply of
        /// "s" commits. If no row qualifies, msg stays empty and the result is a rollback with
        /// "Nothing to update.".
        /// </summary>
        void SubmitProductionStatus()
        {
            var builderM = new Android.App.AlertDialog.Builder(this);
            var alertDialog = builderM.Create();
            alertDialog.SetIcon(Resource.Drawable.Question);
            var msg = Empty;
            SqlConnection conn = new SqlConnection(GPSLibrary_Android.ClassGPS.ConnnectionString);
            SqlTransaction trans = null;
            progressDialog.SetMessage("Submitting...");
            progressDialog.Show();
            System.Threading.Thread thDown = new System.Threading.Thread(new System.Threading.ThreadStart(delegate
            {
                try
                {
                    conn.Open();
                    trans = conn.BeginTransaction();
                    SqlCommand cmd = new SqlCommand("InsUpdt_SubLineItemWorkStatus", conn);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Transaction = trans;
                    foreach (Class_Production PO in production)
                    {
                        // Rows that already had a quantity at load time are never sent again, and
                        // entries of zero or less are skipped.
                        if ((PO._WorkDoneQty == 0) && (PO.WorkDoneQty > 0))
                        {
                            // The same command is reused, so clearing its parameters keeps a
                            // previous row's @Remarks from carrying over to a row that has none.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@SubLineItemId", PO.SubLineItemId);
                            cmd.Parameters.AddWithValue("@WorkDate", wdate);
                            cmd.Parameters.AddWithValue("@WorkDoneQty", PO.WorkDoneQty);
                            // Remarks are sent only when they are not blank after trimming;
                            // otherwise the parameter is left out altogether.
                            if (!PO.Remarks.Trim().Equals(Empty))
                            {
                                cmd.Parameters.AddWithValue("@Remarks", PO.Remarks.Trim());
                            }
                            cmd.Parameters.AddWithValue("@UserId", userid);
                            // Output parameter of up to 100 characters that is read after
                            // execution; "s" counts as success and any other text is shown as the
                            // error.
                            cmd.Parameters.Add("@msg", System.Data.SqlDbType.NVarChar, 100);
                            cmd.Parameters["@msg"].Direction = System.Data.ParameterDirection.Output;
                            cmd.ExecuteNonQuery();
                            // If the procedure leaves the output null, Value is DBNull and the
                            // cast throws, which leads to the catch block and a rollback.
                            msg = (string)cmd.Parameters["@msg"].Value;
                            if (!msg.Trim().Equals("s"))
                            {
                                break;
                            }
                        }
                    }
                    // Because the loop breaks on the first reply that is not "s", msg here is the
                    // last reply, and rows that succeeded earlier are rolled back along with the
                    // failed one.
                    if (msg.Trim().Equals("s"))
                    {
                        trans.Commit();
                        submittednow = true;
                        // Rebuilding the menu runs OnCreateOptionsMenu again, which reruns the
                        // checks and reloads the rows. submittednow being true stops the "already
                        // submitted" alert on that pass.
                        this.InvalidateOptionsMenu();
                        alertDialog.SetTitle("Successful");
                        alertDialog.SetMessage("Production Status submitted successfully.");
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        // Dialogs are shown through RunOnUiThread because this code runs on the
                        // worker thread.
                        RunOnUiThread(() => alertDialog.Show());
                    }
                    else if (msg.Trim().Equals(Empty))
                    {
                        trans.Rollback();
                        msg = "Nothing to update.";
                        alertDialog.SetTitle("Input Required");
                        alertDialog.SetMessage(msg);
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        RunOnUiThread(() => alertDialog.Show());
                    }
                    else
                    {
                        trans.Rollback();
                        msg = "Error:- " + msg;
                        alertDialog.SetTitle("Failed");
                        alertDialog.SetMessage(msg);
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        RunOnUiThread(() => alertDialog.Show());
                    }
                }
                catch (Exception ex)
                {
                    try { trans?.Rollback(); } catch { } // a broken connection has lost the transaction already
                    // Covers failures in opening the connection, running the procedure and casting
                    // the output, and shows the exception message in the same dialog pattern.
                    msg = "Error:- " + ex.Message;
                    alertDialog.SetTitle("Exception");
                    alertDialog.SetMessage(msg);
                    alertDialog.SetButton("OK", (s, ev) =>
                    {
                        alertDialog.Hide();
                    });
                    RunOnUiThread(() => alertDialog.Show());
                }
                finally
                {
                    // A failed Open leaves the state Closed, so the connection is closed only when
                    // it actually opened.
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                // Placed after the try/finally so the progress dialog is hidden on every path,
                // exceptions included.
                RunOnUiThread(() => progressDialog.Hide());
            })); thDown.Start();
        }
    }
}
