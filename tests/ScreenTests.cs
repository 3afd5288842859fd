/*
 * End-to-end tests for the attendance, production entry and production verification screens. Each
 * test seeds its own rows straight into the database, launches a screen through Launcher with a
 * script of commands, and then checks both the printed screens and the stored rows. Run feeds the
 * script through Lines, where an Action stands for another user's write between two screens.
 * BreakWhileWaiting and Root let a screen's database call block on a locked row and then lose its
 * connection, to test the failure path.
 */
using System.Diagnostics;
using GPSLibrary_Android;
using MySqlConnector;
using Xunit;

// The activities keep static lists: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test launches the real activity through the device as example/ does, against db/setup's database holding a
// work of its own: three employees (Anil, Asha, Ravi) and three sub-line items (1 to 3), nothing marked or entered.
public class ScreenTests
{
    /// <summary>
    /// Every mark and entry falls on this one day, which the launch also passes as _attdate and
    /// _wdate. Enter's day argument puts quantities on an earlier day, where they count as done
    /// rather than as the day's entry.
    /// </summary>
    const string Day = "2026-12-01";

    /// <summary>
    /// Ids are the work number with a digit appended, so work 103 gets employees and items 1031 to
    /// 1033, and the tests' DIV 10 filters pick out exactly these (1031 DIV 10 = 103). Attendance
    /// and work status go first because they refer to the employees and items deleted after them.
    /// </summary>
    static void Work(int wn) => Sql($@"
        DELETE FROM EmpAttendance WHERE WorkNameId = {wn};
        DELETE w FROM SubLineItemWorkStatus w JOIN SubLineItem i USING (SubLineItemId) WHERE i.WorkNameId = {wn};
        DELETE FROM Employee WHERE WorkNameId = {wn};
        DELETE FROM SubLineItem WHERE WorkNameId = {wn};
        INSERT INTO Employee VALUES ({wn}1, {wn}, 'E1', 'Anil', 'GP1'), ({wn}2, {wn}, 'E2', 'Asha', 'GP2'), ({wn}3, {wn}, 'E3', 'Ravi', 'GP3');
        INSERT INTO SubLineItem VALUES ({wn}1, {wn}, 1, 'Excavation', 'm3', 100), ({wn}2, {wn}, 2, 'PCC', 'm3', 50),
                                       ({wn}3, {wn}, 3, 'Brickwork', 'm2', 200);");

    static string Sql(string sql)
    {
        using MySqlConnection conn = new MySqlConnection(ClassGPS.ConnnectionString);
        conn.Open();
        // One command runs all the statements, as Work needs. The scalar is the first column of
        // the first row, and ?. lets a null result through as null.
        return new MySqlCommand(sql, conn).ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// On the screens, status 1 shows as Present, 2 as Absent and 3 as Half Day. The 5 is the
    /// UserId, which sets these rows apart from the 7 the screens store.
    /// </summary>
    static void Mark(int wn, int employee, int status, int verified = 0) =>
        Sql($"INSERT INTO EmpAttendance VALUES ({wn}{employee}, '{Day}', {wn}, {status}, 5, {verified})");

    static void Enter(int wn, int item, decimal qty, string day = Day) =>
        Sql($"INSERT INTO SubLineItemWorkStatus (SubLineItemId, WorkDate, WorkDoneQty, UserId) VALUES ({wn}{item}, '{day}', {qty}, 5)");

    // The screens printed after the launch and after each command; an Action among the commands is
    // somebody else's change, made between the screen before it and the command after it.
    static string[] Run(string activity, int wn, params object[] commands)
    {
        StringWriter output = new StringWriter();
        // _ui=7 goes into the preferences, not the Intent, and becomes the UserId of what the
        // screens store, as 1031:1:7 shows.
        Launcher.Run(new[] { activity, "_wnid=" + wn, "_attdate=" + Day, "_wdate=" + Day, "_ui=7" }, new Lines(commands), output);
        // Each Print opens with "== Label ==", so splitting on "== " gives one entry per screen.
        // Index 0 is the launch and index k is the screen after the k-th text command, with
        // Actions not counted. The header's closing == is followed by a line break, not a space,
        // so it stays inside its entry.
        return output.ToString().Split("== ", StringSplitOptions.RemoveEmptyEntries);
    }

    class Lines(object[] commands) : TextReader
    {
        int next;

        /// <summary>
        /// The device prints the launch screen before its first read, so Actions at the head of the
        /// list run after that screen. Returning null ends the device's loop.
        /// </summary>
        public override string ReadLine()
        {
            while (next < commands.Length && commands[next] is Action change)
            {
                change();
                next++;
            }
            return next < commands.Length ? (string)commands[next++] : null;
        }
    }

    [Fact]
    public void MarkAttendance_OpensTheDayWithEachEmployeesStatus()
    {
        Work(101);
        Mark(101, 3, 2);
        string screen = Run("MarkAttendanceActivity", 101)[0];
        Assert.Contains("menu: action_getemployee action_save\n", screen);
        Assert.Contains("0: E1 | Anil | GP1 | \n", screen);
        Assert.Contains("2: E3 | Ravi | GP3 | Absent\n", screen);

        // A work with no employees shows none, not the last work's, and its search finds none.
        Sql("DELETE FROM Employee WHERE WorkNameId = 114");
        string[] empty = Run("MarkAttendanceActivity", 114, "type txtSearch a");
        Assert.EndsWith("txtSearch: \nlistAttendance:\n", empty[0]);
        Assert.EndsWith("txtSearch: a\nlistAttendance:\n", empty[1]);
    }

    [Fact]
    public void MarkAttendance_FindsByNameAndMarksTheOneFound()
    {
        Work(102);
        // The search a lists Anil and Asha but not Ravi, though Ravi holds an a. Then r leaves
        // Ravi alone at row 0, so tapping row 0 marks Ravi.
        string[] screens = Run("MarkAttendanceActivity", 102, "type txtSearch a", "type txtSearch r", "tap listAttendance 0", "pick Leave");
        Assert.Contains("0: E1 | Anil", screens[1]);
        Assert.Contains("1: E2 | Asha", screens[1]);
        Assert.DoesNotContain("Ravi", screens[1]);
        Assert.Contains("popup: Present, Absent, Half Day, Leave", screens[3]);
        Assert.Contains("0: E3 | Ravi | GP3 | Leave\n", screens[4]);
        Assert.DoesNotContain("Anil", screens[4]);
    }

    [Fact]
    public void MarkAttendance_SavesTheStatusesPicked()
    {
        Work(103);
        string[] screens = Run("MarkAttendanceActivity", 103,
            "tap listAttendance 0", "pick Present", "tap listAttendance 2", "pick Half Day", "menu action_save", "press YES");
        // screens[5] follows menu action_save. The dialog counts all three employees by the status
        // picked, and Asha, left unpicked, is in no count.
        Assert.Contains("dialog: Confirm\n  Total : 3\n  Present : 1\n  Absent : 0\n  Half Day : 1\n  Leave : 0\n", screens[5]);
        Assert.Contains("dialog: Successful\n  Attendance submitted successfully.", screens[6]);
        // Only the two picked employees are stored: Anil Present (1) and Ravi Half Day (3), both
        // with UserId 7.
        Assert.Equal("1031:1:7,1033:3:7", Sql("SELECT GROUP_CONCAT(EmployeeId, ':', AttStatusId, ':', UserId ORDER BY EmployeeId) FROM EmpAttendance WHERE WorkNameId = 103"));
    }

    [Fact]
    public void MarkAttendance_ReloadShowsTheStoredStatuses()
    {
        Work(104);
        // The Action marks Anil absent after Asha's pick. The reload in screens[3] shows Anil's
        // stored Absent and drops Asha's unsaved Present.
        string[] screens = Run("MarkAttendanceActivity", 104,
            "tap listAttendance 1", "pick Present", (Action)(() => Mark(104, 1, 2)), "menu action_getemployee");
        Assert.Contains("0: E1 | Anil | GP1 | Absent\n", screens[3]);
        Assert.Contains("1: E2 | Asha | GP2 | \n", screens[3]);
    }

    [Fact]
    public void ProductionEntry_OpensTheDayWithTargetDoneAndBalance()
    {
        Work(105);
        Enter(105, 1, 10, "2026-11-30");
        string screen = Run("ProductionEntryActivity", 105)[0];
        Assert.Contains("menu: action_save action_submit\n", screen);
        // The columns are number, description, unit, target, done, balance, the day's quantity and
        // remarks. The 10 from the day before counts as done, so the balance is 100 − 10 = 90.
        Assert.Contains("0: 1 | Excavation | m3 | 100.00 | 10.00 | 90.00 | 0.00 | \n", screen);
        Assert.Contains("2: 3 | Brickwork | m2 | 200.00 | 0.00 | 200.00 | 0.00 | \n", screen);
    }

    [Fact]
    public void ProductionEntry_SubmitsTheQuantitiesTyped()
    {
        Work(106);
        // Command splits a line into at most five words, so north side reaches the remark whole.
        string[] screens = Run("ProductionEntryActivity", 106, "edit listProduction 0 txtWorkDoneQty 12.5",
            "edit listProduction 0 txtRemarks north side", "edit listProduction 2 txtWorkDoneQty 40", "menu action_submit", "press YES");
        Assert.Contains("dialog: Successful\n  Production Status submitted successfully.", screens[5]);
        // The day's 12.5 comes off the balance, 100 − 0 − 12.5 = 87.50, while done stays 0.00.
        Assert.Contains("0: 1 | Excavation | m3 | 100.00 | 0.00 | 87.50 | 12.50 | north side\n", screens[5]);
        Assert.Equal("1061:12.50:north side,1063:40.00:", Sql("SELECT GROUP_CONCAT(SubLineItemId, ':', WorkDoneQty, ':', COALESCE(Remarks, '') ORDER BY SubLineItemId) FROM SubLineItemWorkStatus WHERE SubLineItemId DIV 10 = 106"));
    }

    [Fact]
    public void ProductionEntry_ReloadShowsTheStoredQuantities()
    {
        Work(107);
        string[] screens = Run("ProductionEntryActivity", 107,
            "edit listProduction 0 txtWorkDoneQty 3", (Action)(() => Enter(107, 2, 5, "2026-11-30")), "menu action_save");
        // The 3 typed into Excavation is gone after action_save, and PCC shows the 5 the Action
        // entered for the day before, leaving 50 − 5 = 45.
        Assert.Contains("0: 1 | Excavation | m3 | 100.00 | 0.00 | 100.00 | 0.00 | \n", screens[2]);
        Assert.Contains("1: 2 | PCC | m3 | 50.00 | 5.00 | 45.00 | 0.00 | \n", screens[2]);
    }

    [Fact]
    public void VerifyProduction_OpensTheItemsEnteredThatDay()
    {
        Work(108);
        Enter(108, 1, 12.5m);
        Enter(108, 3, 40);
        string screen = Run("VerifyProductionActivity", 108)[0];
        Assert.Contains("menu: action_save action_submit\n", screen);
        // Only items with an entry on Day appear, so rows 0 and 1 are items 1 and 3. For Brickwork
        // the balance is 200 − 40 = 160.
        Assert.Contains("0: 1 | Excavation | m3 | 100.00 | 0.00 | 87.50 | 12.50 | N/A\n", screen);
        Assert.Contains("1: 3 | Brickwork | m2 | 200.00 | 0.00 | 160.00 | 40.00 | N/A\n", screen);
        Assert.DoesNotContain("PCC", screen);
    }

    [Fact]
    public void VerifyProduction_VerifiesWithTheCorrectedQuantity()
    {
        Work(109);
        Enter(109, 1, 12.5m);
        Enter(109, 3, 40);
        string[] screens = Run("VerifyProductionActivity", 109,
            "edit listProduction 1 txtWorkDoneQty 38", "edit listProduction 1 txtRemarks short by 2", "menu action_submit", "press YES");
        Assert.Contains("dialog: Successful\n  Production Status verified successfully.", screens[4]);
        Assert.Contains("menu: \n", screens[4]);
        // Both entered items get VerifiedBy 7: item 1 keeps its 12.50 and item 3 takes the
        // corrected 38 with its remark.
        Assert.Equal("1091:12.50::7,1093:38.00:short by 2:7", Sql("SELECT GROUP_CONCAT(SubLineItemId, ':', WorkDoneQty, ':', COALESCE(VerifiedRemarks, ''), ':', VerifiedBy ORDER BY SubLineItemId) FROM SubLineItemWorkStatus WHERE SubLineItemId DIV 10 = 109"));
    }

    [Fact]
    public void VerifyProduction_ReloadShowsTheItemsEnteredSince()
    {
        Work(110);
        Enter(110, 1, 12.5m);
        // Item 2 is entered after the launch screen, so it shows only in the reload.
        string[] screens = Run("VerifyProductionActivity", 110, (Action)(() => Enter(110, 2, 7)), "menu action_save");
        Assert.DoesNotContain("PCC", screens[0]);
        Assert.Contains("1: 2 | PCC | m3 | 50.00 | 0.00 | 43.00 | 7.00 | N/A\n", screens[1]);
    }

    [Fact]
    public void Locks_ADayMarkedSubmittedOrVerifiedOpensWithItsDialogAndNoMenu()
    {
        Work(111);
        for (int e = 1; e <= 3; e++) Mark(111, e, 1);
        for (int i = 1; i <= 3; i++) Enter(111, i, 1);
        string attendance = Run("MarkAttendanceActivity", 111)[0], production = Run("ProductionEntryActivity", 111)[0];
        Assert.Contains("menu: \ntxtSearch: \nlistAttendance:\n  0: E1 | Anil | GP1 | Present\n", attendance);
        Assert.Contains("Attendance has already been marked for this date and can not be changed.", attendance);
        Assert.Contains("menu: \n", production);
        Assert.Contains("Production Status has already been submitted for this date and can not be changed.", production);

        // With the attendance verified, both screens change message, and production entry refuses
        // on account of the attendance.
        Sql("UPDATE EmpAttendance SET IsVerified = 1 WHERE WorkNameId = 111");
        attendance = Run("MarkAttendanceActivity", 111)[0];
        production = Run("ProductionEntryActivity", 111)[0];
        Assert.Contains("Attendance has already been verified for this date and can not be changed.", attendance);
        Assert.DoesNotContain("already been marked", attendance);
        Assert.Contains("menu: \n", production);
        Assert.Contains("Attendance has already been verified for this date. Hence, production status can not be modified.", production);

        Sql("UPDATE SubLineItemWorkStatus SET VerifiedBy = 9 WHERE SubLineItemId DIV 10 = 111");
        Assert.Contains("Production Status has been verfied for this date.", Run("ProductionEntryActivity", 111)[0]);
        Assert.Contains("menu: \n", Run("VerifyProductionActivity", 111)[0]);
    }

    [Fact]
    public void NothingChanged_SubmitsNothing()
    {
        Work(112);
        Assert.Contains("dialog: Input Required\n  Nothing to update.", Run("MarkAttendanceActivity", 112, "menu action_save", "press YES")[2]);
        Assert.Contains("dialog: Input Required\n  Nothing to update.", Run("ProductionEntryActivity", 112, "menu action_submit", "press YES")[2]);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM EmpAttendance WHERE WorkNameId = 112"));
    }

    [Fact]
    public void Refusal_FailsWithTheReasonAndStoresNothing()
    {
        Work(113);
        string[] screens = Run("MarkAttendanceActivity", 113, "tap listAttendance 0", "pick Present", "tap listAttendance 2", "pick Present",
            (Action)(() => Mark(113, 3, 2)), "menu action_save", "press YES");
        Assert.Contains("dialog: Failed\n  Error:- Attendance of this employee has already been marked for this date.", screens[6]);
        Assert.Equal("1133:2:5", Sql("SELECT GROUP_CONCAT(EmployeeId, ':', AttStatusId, ':', UserId) FROM EmpAttendance WHERE WorkNameId = 113"));

        // A refused item fails the whole submit, though the items after it pass.
        Action verifiedMeanwhile = () => Sql($"INSERT INTO SubLineItemWorkStatus (SubLineItemId, WorkDate, WorkDoneQty, UserId, VerifiedBy) VALUES (1131, '{Day}', 4, 5, 9) ON DUPLICATE KEY UPDATE VerifiedBy = 9");
        string stored = "SELECT GROUP_CONCAT(SubLineItemId, ':', COALESCE(VerifiedBy, '') ORDER BY SubLineItemId) FROM SubLineItemWorkStatus WHERE SubLineItemId DIV 10 = 113";
        // verifiedMeanwhile runs after both edits, so the submit meets item 1 already verified.
        // When item 1 already has a row for the day, the duplicate key makes it only set
        // VerifiedBy.
        screens = Run("ProductionEntryActivity", 113, "edit listProduction 0 txtWorkDoneQty 5", "edit listProduction 2 txtWorkDoneQty 8", verifiedMeanwhile, "menu action_submit", "press YES");
        Assert.Contains("dialog: Failed\n  Error:- Production Status has already been verified for this date.", screens[4]);
        Assert.Equal("1131:9", Sql(stored));

        Sql("UPDATE SubLineItemWorkStatus SET VerifiedBy = NULL WHERE SubLineItemId = 1131");
        Enter(113, 3, 8);
        // With item 1 unverified again and item 3 entered, the verify screen lists both, until the
        // Action verifies item 1 before the submit.
        screens = Run("VerifyProductionActivity", 113, verifiedMeanwhile, "menu action_submit", "press YES");
        Assert.Contains("dialog: Failed\n  Error:- Production Status has already been verified for this date.", screens[2]);
        Assert.Equal("1131:9,1133:", Sql(stored));
    }

    [Fact]
    public void BrokenConnection_ShowsTheExceptionAndStoresNothing()
    {
        Work(115);
        // The breaking Action runs between menu action_save and press YES, so the row is held
        // before the procedure is called.
        string[] screens = Run("MarkAttendanceActivity", 115, "tap listAttendance 0", "pick Present", "menu action_save",
            BreakWhileWaiting($"INSERT INTO EmpAttendance VALUES (1151, '{Day}', 115, 2, 5, 0)", "Ins_EmpAttendance"), "press YES");
        // The exception dialog must have replaced the non-cancelable Please wait..., which would
        // otherwise keep Settle waiting for up to 30 s.
        Assert.Contains("dialog: Exception\n  Error:- ", screens[4]);
        Assert.DoesNotContain("Please wait...", screens[4]);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM EmpAttendance WHERE WorkNameId = 115"));

        screens = Run("ProductionEntryActivity", 115, "edit listProduction 0 txtWorkDoneQty 5", "menu action_submit",
            BreakWhileWaiting($"INSERT INTO SubLineItemWorkStatus (SubLineItemId, WorkDate, WorkDoneQty, UserId) VALUES (1151, '{Day}', 4, 5)", "InsUpdt_SubLineItemWorkStatus"), "press YES");
        Assert.Contains("dialog: Exception\n  Error:- ", screens[3]);
        Assert.DoesNotContain("Please wait...", screens[3]);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM SubLineItemWorkStatus WHERE SubLineItemId DIV 10 = 115"));

        Enter(115, 1, 4);
        screens = Run("VerifyProductionActivity", 115, "menu action_submit",
            BreakWhileWaiting("UPDATE SubLineItemWorkStatus SET Remarks = 'held' WHERE SubLineItemId = 1151", "Verify_WorkStatus"), "press YES");
        Assert.Contains("dialog: Exception\n  Error:- ", screens[2]);
        Assert.DoesNotContain("Please wait...", screens[2]);
        Assert.Equal("0", Sql("SELECT COUNT(VerifiedBy) FROM SubLineItemWorkStatus WHERE SubLineItemId DIV 10 = 115"));
    }

    // Somebody else holds the row that the screen writes, and the screen's connection breaks while it waits for it.
    static Action BreakWhileWaiting(string hold, string procedure) => () =>
    {
        // The holder never commits, so its write keeps the row locked and the screen's procedure
        // call waits on it.
        MySqlConnection holder = new MySqlConnection(ClassGPS.ConnnectionString);
        holder.Open();
        new MySqlCommand("START TRANSACTION; " + hold, holder).ExecuteNonQuery();
        // The watcher runs on another task because the Action has to return before the device can
        // read press YES and start the call.
        Task.Run(() =>
        {
            // Polls every 50 ms for a connection whose running statement starts with CALL and the
            // procedure's name. Root gives an empty string while none shows.
            string id;
            while ((id = Root($"SELECT ID FROM information_schema.PROCESSLIST WHERE INFO LIKE 'CALL {procedure}%'")) == "") Thread.Sleep(50);
            Root("KILL " + id);
            // The holder lets go of the row only after the screen's connection has been killed.
            holder.Dispose();
        });
    };

    // The procedure runs as its definer, so only the database's root, as db/setup uses it, sees and ends its connection.
    static string Root(string sql)
    {
        using Process mariadb = Process.Start(new ProcessStartInfo("mariadb", new[] { "-N", "-e", sql }) { RedirectStandardOutput = true });
        // -N drops the column header, so the output is the bare value, or empty when the query
        // finds no row.
        return mariadb.StandardOutput.ReadToEnd().Trim();
    }
}
