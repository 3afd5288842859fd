/*
 * Lets a user mark attendance for the employees of one work name and date taken from the launching
 * intent, then submit the changes in one database transaction. OnCreate loads the status list on a
 * worker thread and wires the search box and list view through posted UI actions. Building the
 * options menu calls IsAttendanceSubmitted, which reads submission and verification counts, loads
 * the employee rows into the static attendance list and decides whether editing and the save
 * actions are enabled. Tapping an unmarked row offers the statuses in a popup. Saving shows
 * per-status totals and, on confirmation, SubmitAttendance writes only changed rows and rolls back
 * if any row is rejected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Text;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Data;
using System.Data.SqlClient;
using GPSLibrary_Android;
using System.Threading;

namespace IxteDex
{
    [Activity(Label = "Mark Attendance", Theme = "@style/MyTheme.Base", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MarkAttendanceActivity : AppCompatActivity
    {
        /// <summary>
        /// Built in OnCreate with credentials from string resources; the status query and both read
        /// procedures go through it, while SubmitAttendance opens its own connection.
        /// </summary>
        ClassGPS clsGPS;
        int userid;
        string wnid;
        string attdate;
        /// <summary>
        /// Rows of AttStatusMaster ordered by StatusId; they supply the popup choices, the
        /// id-to-text lookup and the lines of the save summary.
        /// </summary>
        DataTable dtStatus;
        int cntsubmitted, cntverified;
        /// <summary>
        /// enablesavemenu gates both the menu actions and the row popup. submittednow suppresses
        /// the "already marked" dialog once the verified dialog has been shown or a submit has just
        /// succeeded.
        /// </summary>
        bool enablesavemenu,submittednow;

        ListView listAttendance;
        EditText txtSearch;
        /// <summary>
        /// Shared by the search filter, the popup, the summary and the submit; each employee load
        /// replaces it as a whole.
        /// </summary>
        static public List<Class_Attendance> attendance { get; private set; }
        AttendanceAdapter adapter;
        AlertDialog.Builder progress;
        AlertDialog progressDialog;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // One progress dialog, which back presses and outside touches cannot dismiss, is
            // reused for loading and submitting; only its message changes.
            progress = new AlertDialog.Builder(this);
            progressDialog = progress.Create();
            progressDialog.SetCancelable(false);
            progressDialog.SetCanceledOnTouchOutside(false);
            progressDialog.SetTitle("Please wait...");
            progressDialog.SetIcon(Resource.Drawable.Warning);

            string serv_username = this.Resources.GetString(Resource.String.ePlanner_username);
            string serv_password = this.Resources.GetString(Resource.String.ePlanner_password);
            clsGPS = new ClassGPS(serv_username,serv_password);

            // A missing stored user id yields 0.
            ISharedPreferences prefs = Application.Context.GetSharedPreferences("QUAREBEX", FileCreationMode.Private);
            userid = prefs.GetInt("_ui", 0);

            wnid = Intent.GetStringExtra("_wnid");
            attdate = Intent.GetStringExtra("_attdate");

            // SetContentView runs before the worker thread starts, so the views looked up in the
            // posted actions already exist.
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MarkAttendance);

            progressDialog.SetMessage("Loading...");
            progressDialog.Show();
            // Only the status query runs off the UI thread. Each RunOnUiThread call posts to the
            // UI thread's queue, so the lookups, handler wiring and adapter setup run in the order
            // written, and the dialog hides last.
            new Thread(new ThreadStart(() =>
            {
            dtStatus = clsGPS.GetDataTableQuery("select* from AttStatusMaster order by StatusId");
            RunOnUiThread(() => txtSearch = FindViewById<EditText>(Resource.Id.txtSearch));
            RunOnUiThread(() => txtSearch.TextChanged += txtSearch_TextChanged);
            // The adapter wraps whatever attendance holds when this action runs; the list is
            // filled by GetEmployeesForAttendance during menu setup and by the reload action.
            RunOnUiThread(() => adapter = new AttendanceAdapter(attendance));
            RunOnUiThread(() => listAttendance = FindViewById<ListView>(Resource.Id.listAttendance));
            RunOnUiThread(() => listAttendance.Adapter = adapter);
            RunOnUiThread(()=>listAttendance.ItemClick += listAttendance_OnItemClick);
            RunOnUiThread(()=>progressDialog.Hide());
            })).Start();
        }

        string searchText = string.Empty;
        /// <summary>
        /// Rebuilds the adapter over employees whose name starts with the typed text, ignoring
        /// case, and an empty box matches everyone. Typing "ka" keeps names beginning "Ka" or "KA"
        /// but drops names that only contain "ka" later on.
        /// </summary>
        void txtSearch_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            // searchText is kept so that the item click handler rebuilds the exact filtered list
            // that the tapped positions refer to.
            searchText = txtSearch.Text.ToLower();
            adapter = new AttendanceAdapter(attendance.Where(items => items.EmpName.ToLower().StartsWith(searchText)).ToList());
            listAttendance.Adapter = adapter;
        }

        void listAttendance_OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The scroll position is captured before the popup so that it can be restored after
            // the adapter is replaced.
            IParcelable state = listAttendance.OnSaveInstanceState();
            // While editing is disabled, taps do nothing.
            if (enablesavemenu)
            {
                var t = new PopupMenu(this, e.View);
                foreach (DataRow dr in dtStatus.Rows)
                {
                    // Each status becomes a menu item whose id and order are its StatusId, so the
                    // chosen item's id is the status id itself.
                    t.Menu.Add(0, Convert.ToInt32(dr["StatusId"]), Convert.ToInt32(dr["StatusId"]), dr["AttStatus"].ToString());
                }
                // e.Position indexes the filtered list, so the same prefix filter is rebuilt here.
                // The popup appears only for rows whose loaded status _AttStatusId is 0, so stored
                // statuses cannot be changed, while a status picked in this session can still be
                // changed again.
                if (attendance.Where(items => items.EmpName.ToLower().StartsWith(searchText)).ToList()[e.Position]._AttStatusId == 0)
                {
                    t.MenuItemClick +=
                        (s, a) =>
                        {
                            int statusid = a.Item.ItemId;
                            // Looks up the display text for the chosen id in dtStatus.
                            string status = dtStatus.Rows.Cast<DataRow>().First(r => Convert.ToInt32(r["StatusId"]) == statusid)["AttStatus"].ToString();
                            // The filtered list holds the same objects as attendance, so these
                            // assignments change the shared entries that the summary and the
                            // submit read.
                            attendance.Where(items => items.EmpName.ToLower().StartsWith(searchText)).ToList()[e.Position].AttStatusId = statusid;
                            attendance.Where(items => items.EmpName.ToLower().StartsWith(searchText)).ToList()[e.Position].AttStatus = status;
                            adapter = new AttendanceAdapter(attendance.Where(items => items.EmpName.ToLower().StartsWith(searchText)).ToList());
                            listAttendance.Adapter = adapter;
                            // Restores the scroll position saved before the popup so that the new
                            // adapter shows the same part of the list.
                            listAttendance.OnRestoreInstanceState(state);
                        };
                    t.Show();
                }
            }
        }

        /// <summary>
        /// Returns true only when the date is not verified, employees exist and not all of them are
        /// submitted. It loads attendance on every path.
        /// </summary>
        bool IsAttendanceSubmitted()
        {
            AlertDialog.Builder build = new AlertDialog.Builder(this);
            AlertDialog alertDialog = build.Create();
            alertDialog.SetIcon(Resource.Drawable.Info);

            Hashtable hParam = new Hashtable();
            hParam.Add("@WorkNameId", wnid);
            hParam.Add("@AttDate", attdate);
            DataTable dtSubmitted = clsGPS.GetDataTable("app_IsAttendanceSubmitted",hParam);
            cntsubmitted = Convert.ToInt32(dtSubmitted.Rows[0]["Submitted"].ToString());
            cntverified = Convert.ToInt32(dtSubmitted.Rows[0]["Verified"].ToString());

            // For a verified date it shows the view-only message, still loads the list for display
            // with @IsVerified, and returns false. submittednow is set first so that
            // GetEmployeesForAttendance does not add the "already marked" dialog on top.
            if (cntverified > 0)
            {
                submittednow = true;
                alertDialog.SetTitle("Invalid Operation");
                alertDialog.SetMessage("Attendance has already been verified for this date and can not be changed. You can only view the Report.");
                alertDialog.SetButton("OK", (s, ev) =>
                {
                    alertDialog.Hide();
                });
                alertDialog.Show();
                GetEmployeesForAttendance();
                return false;
            }

            return GetEmployeesForAttendance();
        }
        /// <summary>
        /// Reloads attendance from the database, discarding any unsaved picks, and returns whether
        /// some employee still needs marking.
        /// </summary>
        bool GetEmployeesForAttendance()
        {
            AlertDialog.Builder build = new AlertDialog.Builder(this);
            AlertDialog alertDialog = build.Create();
            alertDialog.SetIcon(Resource.Drawable.Info);

            Hashtable hParam = new Hashtable();
            hParam.Add("@WorkNameId", wnid);
            hParam.Add("@AttDate", attdate);
            if(cntverified > 0)
            {
                hParam.Add("@IsVerified",true);
            }
            DataTable dtEmployees = clsGPS.GetDataTable("app_GetEmployeesForAttendance", hParam);
            if(dtEmployees.Rows.Count > 0)
            {
                List<Class_Attendance> temp = new List<Class_Attendance>();
                foreach (DataRow dr in dtEmployees.Rows)
                {
                    // AttStatusId and _AttStatusId start equal. The underscored copy keeps the
                    // loaded value, so the popup can tell which rows are unmarked and
                    // SubmitAttendance can send only the rows whose status changed.
                    temp.Add(new Class_Attendance
                    {
                        EmployeeId = Convert.ToInt64(dr["EmployeeId"]),
                        EmpCode = dr["EmpCode"].ToString(),
                        EmpName = dr["EmpName"].ToString(),
                        GatePassNo = dr["GatePassNo"].ToString(),
                        AttStatusId = Convert.ToInt32(dr["AttStatusId"].ToString()),
                        _AttStatusId = Convert.ToInt32(dr["AttStatusId"].ToString()),
                        AttStatus = dr["AttStatus"].ToString(),
                        _AttStatus = dr["AttStatus"].ToString(),
                        isVerify = false
                    });
                }
                attendance = temp;

                // cntsubmitted comes from the last IsAttendanceSubmitted call. With 12 rows and
                // cntsubmitted 12 the result is false and the actions stay hidden; with
                // cntsubmitted 10 it is true.
                if (cntsubmitted == dtEmployees.Rows.Count)
                {
                    if(submittednow == false)
                    {
                        alertDialog.SetTitle("Invalid Operation");
                        alertDialog.SetMessage("Attendance has already been marked for this date and can not be changed.");
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        alertDialog.Show();
                    }
                    return false;
                }
                else
                    return true;
            }
            else
            {
                // With no employees, an empty list keeps later filters and counts working, and
                // false hides the save actions.
                attendance = new List<Class_Attendance>();
                return false;
            }
        }

        /// <summary>
        /// Runs the database check each time the menu is built, including after
        /// InvalidateOptionsMenu in SubmitAttendance, so a successful submit reloads the list and
        /// recomputes whether the actions are shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            enablesavemenu = IsAttendanceSubmitted();

            MenuInflater.Inflate(Resource.Menu.actionbar_MarkAttendance, menu);
            // Both actions share one visibility flag.
            menu.FindItem(Resource.Id.action_getemployee).SetVisible(enablesavemenu);
            menu.FindItem(Resource.Id.action_save).SetVisible(enablesavemenu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            AlertDialog.Builder build = new AlertDialog.Builder(this);
            AlertDialog alertDialog = build.Create();
            alertDialog.SetIcon(Resource.Drawable.Info);
            string msg = string.Empty;

            switch (item.ItemId)
            {
                // The worker thread only posts actions, so the reload itself runs on the UI thread
                // in order. Clearing the box refilters through TextChanged, and reloading discards
                // unsaved picks before the full list is shown.
                case Resource.Id.action_getemployee:
                    progressDialog.SetMessage("Loading...");
                    progressDialog.Show();
                    new Thread(new ThreadStart(() =>
                    {
                    RunOnUiThread(() => txtSearch.Text = string.Empty);
                    RunOnUiThread(() => GetEmployeesForAttendance());
                    RunOnUiThread(() => adapter = new AttendanceAdapter(attendance));
                    RunOnUiThread(() => listAttendance.Adapter = adapter);
                    RunOnUiThread(() => progressDialog.Hide());
                    })).Start();
                    break;

                case Resource.Id.action_save:
                    // Lists the total and then, for each status, how many employees currently hold
                    // that id. With 5 employees, 3 set to status 1 and 2 left at 0, the line for
                    // status 1 shows 3, and the two unmarked ones are counted on no line unless a
                    // status row has id 0.
                    msg = "Total : " + attendance.Count + "\n";
                    foreach (DataRow dr in dtStatus.Rows)
                    {
                        msg += dr["AttStatus"].ToString() + " : " + attendance.Where(temp => temp.AttStatusId == Convert.ToInt32(dr["StatusId"].ToString())).Count() + "\n";
                    }
                    msg += "\nDo you want to continue ?";
                    alertDialog.SetTitle("Confirm");
                    alertDialog.SetMessage(msg);
                    // Only YES submits; NO just closes the dialog.
                    alertDialog.SetButton("YES", (s, ev) =>
                    {
                        alertDialog.Hide();
                        SubmitAttendance();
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
        /// Writes the changed statuses through Ins_EmpAttendance on a worker thread in one
        /// transaction, and commits only when every row sent returns "s".
        /// </summary>
        void SubmitAttendance()
        {
            AlertDialog.Builder build = new AlertDialog.Builder(this);
            AlertDialog alertDialog = build.Create();
            alertDialog.SetIcon(Resource.Drawable.Info);
            string msg = string.Empty;

            // Uses its own SqlConnection with ClassGPS.ConnnectionString so that all rows share
            // one transaction.
            SqlConnection conn = new SqlConnection(ClassGPS.ConnnectionString);
            SqlTransaction trans = null;

            progressDialog.SetMessage("Submitting...");
            progressDialog.Show();
            new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    conn.Open();
                    trans = conn.BeginTransaction();
                    SqlCommand cmd = new SqlCommand("Ins_EmpAttendance", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Transaction = trans;

                    // The same command object is reused for every row.
                    foreach (Class_Attendance temp in attendance)
                    {
                        // Only rows given a status in this session that differs from the loaded
                        // one are sent; rows still at 0 are skipped.
                        if (temp.AttStatusId > 0 && temp._AttStatusId != temp.AttStatusId)
                        {
                            cmd.Parameters.AddWithValue("@EmployeeId", temp.EmployeeId);
                            cmd.Parameters.AddWithValue("@AttDate", attdate);
                            cmd.Parameters.AddWithValue("@WorkNameId", wnid);
                            cmd.Parameters.AddWithValue("@AttStatusId", temp.AttStatusId);
                            // @msg is an output parameter filled by the procedure, and "s" marks
                            // an accepted row.
                            cmd.Parameters.Add("@msg", SqlDbType.VarChar, 100);
                            cmd.Parameters["@msg"].Direction = ParameterDirection.Output;
                            cmd.Parameters.AddWithValue("@UserId", userid);
                            cmd.ExecuteNonQuery();

                            msg = (string)cmd.Parameters["@msg"].Value;
                            if (msg.Trim().Equals("s"))
                            {
                                // Parameters are cleared after each accepted row so that the next
                                // row can add the same names again.
                                cmd.Parameters.Clear();
                            }
                            else
                            {
                                // The first rejected row ends the loop and leaves its message in
                                // msg for the rollback branch.
                                break;
                            }
                        }
                    }
                    // msg is only set from @msg, so an empty msg after the loop means no row
                    // qualified. The loop stops at the first rejection, so "s" here means every
                    // row sent was accepted.
                    if (msg.Trim().Equals("s"))
                    {
                        trans.Commit();
                        // submittednow keeps the menu rebuild from showing the "already marked"
                        // dialog. InvalidateOptionsMenu makes OnCreateOptionsMenu run again, which
                        // reloads attendance.
                        submittednow = true;
                        InvalidateOptionsMenu();
                        RunOnUiThread(() => txtSearch.Text = string.Empty);
                        RunOnUiThread(() => adapter = new AttendanceAdapter(attendance));
                        RunOnUiThread(() => listAttendance.Adapter = adapter);
                        alertDialog.SetTitle("Successful");
                        alertDialog.SetMessage("Attendance submitted successfully.");
                        alertDialog.SetButton("OK", (s, ev) =>
                        {
                            alertDialog.Hide();
                        });
                        RunOnUiThread(() => alertDialog.Show());
                    }
                    else if (msg.Trim().Equals(string.Empty))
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
                    // trans is still null when Open or BeginTransaction threw, so there is nothing
                    // to roll back.
                    if (trans != null)
                    {
                        try { trans.Rollback(); } catch { } // a broken connection has lost the transaction already
                    }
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
                    // Closes the connection on every outcome if it was opened.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                // Hides the progress dialog after whichever result dialog was posted.
                RunOnUiThread(() => progressDialog.Hide());
            })).Start();
        }
    }
}
