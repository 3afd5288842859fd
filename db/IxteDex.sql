-- The app's database on MariaDB, standing in for its SQL Server database: the tables the screens read and write,
-- and the procedures they call, with the callers' parameter names. Only AttStatusMaster ships with rows.

CREATE TABLE IF NOT EXISTS AttStatusMaster (
    StatusId INT PRIMARY KEY,
    AttStatus VARCHAR(50) NOT NULL
);
INSERT IGNORE INTO AttStatusMaster VALUES (1, 'Present'), (2, 'Absent'), (3, 'Half Day'), (4, 'Leave');

CREATE TABLE IF NOT EXISTS Employee (
    EmployeeId BIGINT PRIMARY KEY,
    WorkNameId INT NOT NULL,
    EmpCode VARCHAR(20) NOT NULL,
    EmpName VARCHAR(100) NOT NULL,
    GatePassNo VARCHAR(20) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS EmpAttendance (
    EmployeeId BIGINT NOT NULL,
    AttDate DATE NOT NULL,
    WorkNameId INT NOT NULL,
    AttStatusId INT NOT NULL,
    UserId INT NOT NULL,
    IsVerified BOOLEAN NOT NULL DEFAULT FALSE,
    PRIMARY KEY (EmployeeId, AttDate)
);

CREATE TABLE IF NOT EXISTS SubLineItem (
    SubLineItemId INT PRIMARY KEY,
    WorkNameId INT NOT NULL,
    SubLineItemNo INT NOT NULL,
    SubLineItem VARCHAR(200) NOT NULL,
    UOM VARCHAR(20) NOT NULL,
    TargetQty DECIMAL(18,2) NOT NULL
);

CREATE TABLE IF NOT EXISTS SubLineItemWorkStatus (
    SubLineItemId INT NOT NULL,
    WorkDate DATE NOT NULL,
    WorkDoneQty DECIMAL(18,2) NOT NULL,
    Remarks VARCHAR(500),
    UserId INT NOT NULL,
    VerifiedRemarks VARCHAR(500),
    VerifiedBy INT,
    PRIMARY KEY (SubLineItemId, WorkDate)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE app_IsAttendanceSubmitted(WorkNameId INT, AttDate DATE)
SELECT COUNT(*) AS Submitted, COUNT(IF(a.IsVerified, 1, NULL)) AS Verified
FROM EmpAttendance a WHERE a.WorkNameId = WorkNameId AND a.AttDate = AttDate //

-- IsVerified: only the employees whose attendance of that date is verified.
CREATE OR REPLACE PROCEDURE app_GetEmployeesForAttendance(WorkNameId INT, AttDate DATE, IsVerified BOOLEAN)
SELECT e.EmployeeId, e.EmpCode, e.EmpName, e.GatePassNo,
       COALESCE(a.AttStatusId, 0) AS AttStatusId, COALESCE(s.AttStatus, '') AS AttStatus
FROM Employee e
LEFT JOIN EmpAttendance a ON a.EmployeeId = e.EmployeeId AND a.AttDate = AttDate
LEFT JOIN AttStatusMaster s ON s.StatusId = a.AttStatusId
WHERE e.WorkNameId = WorkNameId AND (IsVerified IS NULL OR NOT IsVerified OR a.IsVerified)
ORDER BY e.EmpCode //

CREATE OR REPLACE PROCEDURE Ins_EmpAttendance(EmployeeId BIGINT, AttDate DATE, WorkNameId INT, AttStatusId INT,
                                              UserId INT, OUT msg VARCHAR(100))
IF EXISTS (SELECT 1 FROM EmpAttendance a WHERE a.EmployeeId = EmployeeId AND a.AttDate = AttDate) THEN
    SET msg = 'Attendance of this employee has already been marked for this date.';
ELSE
    INSERT INTO EmpAttendance (EmployeeId, AttDate, WorkNameId, AttStatusId, UserId)
    VALUES (EmployeeId, AttDate, WorkNameId, AttStatusId, UserId);
    SET msg = 's';
END IF //

CREATE OR REPLACE PROCEDURE app_IsProductionVerified(WorkNameId INT, WorkDate DATE)
SELECT COUNT(w.VerifiedBy) AS Verified, COUNT(*) AS Submitted
FROM SubLineItemWorkStatus w JOIN SubLineItem i ON i.SubLineItemId = w.SubLineItemId
WHERE i.WorkNameId = WorkNameId AND w.WorkDate = WorkDate //

-- DoneQty: done before that date; WorkDoneQty: that date's; BalanceQty: what remains of the target after both.
CREATE OR REPLACE PROCEDURE app_GetSubLineItemForStatusEntry(WorkNameId INT, WorkDate DATE)
SELECT i.SubLineItemId, i.SubLineItemNo, i.SubLineItem, i.UOM, i.TargetQty,
       COALESCE(d.DoneQty, 0) AS DoneQty, COALESCE(w.WorkDoneQty, 0) AS WorkDoneQty,
       i.TargetQty - COALESCE(d.DoneQty, 0) - COALESCE(w.WorkDoneQty, 0) AS BalanceQty,
       COALESCE(w.Remarks, '') AS Remarks
FROM SubLineItem i
LEFT JOIN (SELECT SubLineItemId, SUM(WorkDoneQty) AS DoneQty FROM SubLineItemWorkStatus
           WHERE SubLineItemWorkStatus.WorkDate < WorkDate GROUP BY SubLineItemId) d ON d.SubLineItemId = i.SubLineItemId
LEFT JOIN SubLineItemWorkStatus w ON w.SubLineItemId = i.SubLineItemId AND w.WorkDate = WorkDate
WHERE i.WorkNameId = WorkNameId
ORDER BY i.SubLineItemNo //

CREATE OR REPLACE PROCEDURE InsUpdt_SubLineItemWorkStatus(SubLineItemId INT, WorkDate DATE, WorkDoneQty DECIMAL(18,2),
                                                          Remarks VARCHAR(500), UserId INT, OUT msg VARCHAR(100))
IF EXISTS (SELECT 1 FROM SubLineItemWorkStatus w WHERE w.SubLineItemId = SubLineItemId AND w.WorkDate = WorkDate
           AND w.VerifiedBy IS NOT NULL) THEN
    SET msg = 'Production Status has already been verified for this date.';
ELSE
    INSERT INTO SubLineItemWorkStatus (SubLineItemId, WorkDate, WorkDoneQty, Remarks, UserId)
    VALUES (SubLineItemId, WorkDate, WorkDoneQty, Remarks, UserId)
    ON DUPLICATE KEY UPDATE SubLineItemWorkStatus.WorkDoneQty = WorkDoneQty, SubLineItemWorkStatus.Remarks = Remarks,
        SubLineItemWorkStatus.UserId = UserId;
    SET msg = 's';
END IF //

CREATE OR REPLACE PROCEDURE app_GetSubLineItemForVerify(WorkNameId INT, WorkDate DATE)
SELECT i.SubLineItemId, i.SubLineItemNo, i.SubLineItem, i.UOM, i.TargetQty,
       COALESCE(d.DoneQty, 0) AS DoneQty, w.WorkDoneQty,
       i.TargetQty - COALESCE(d.DoneQty, 0) - w.WorkDoneQty AS BalanceQty,
       COALESCE(w.Remarks, '') AS Remarks, COALESCE(w.VerifiedRemarks, 'N/A') AS VerifiedRemarks, w.VerifiedBy
FROM SubLineItem i
LEFT JOIN (SELECT SubLineItemId, SUM(WorkDoneQty) AS DoneQty FROM SubLineItemWorkStatus
           WHERE SubLineItemWorkStatus.WorkDate < WorkDate GROUP BY SubLineItemId) d ON d.SubLineItemId = i.SubLineItemId
JOIN SubLineItemWorkStatus w ON w.SubLineItemId = i.SubLineItemId AND w.WorkDate = WorkDate
WHERE i.WorkNameId = WorkNameId
ORDER BY i.SubLineItemNo //

CREATE OR REPLACE PROCEDURE Verify_WorkStatus(SubLineItemId INT, WorkDate DATE, WorkDoneQty DECIMAL(18,2),
                                              VerifiedRemarks VARCHAR(500), UserId INT, OUT msg VARCHAR(100))
IF NOT EXISTS (SELECT 1 FROM SubLineItemWorkStatus w WHERE w.SubLineItemId = SubLineItemId AND w.WorkDate = WorkDate) THEN
    SET msg = 'Production Status has not been entered for this date.';
ELSEIF EXISTS (SELECT 1 FROM SubLineItemWorkStatus w WHERE w.SubLineItemId = SubLineItemId AND w.WorkDate = WorkDate
               AND w.VerifiedBy IS NOT NULL) THEN
    SET msg = 'Production Status has already been verified for this date.';
ELSE
    UPDATE SubLineItemWorkStatus w SET w.WorkDoneQty = WorkDoneQty, w.VerifiedRemarks = VerifiedRemarks, w.VerifiedBy = UserId
    WHERE w.SubLineItemId = SubLineItemId AND w.WorkDate = WorkDate;
    SET msg = 's';
END IF //

DELIMITER ;
