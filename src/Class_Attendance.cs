/*
 * Holds one employee's attendance entry as plain properties; in the shown code AttendanceAdapter
 * reads only EmpCode, EmpName, GatePassNo and AttStatus.
 */
namespace IxteDex
{
    public class Class_Attendance
    {
        public long EmployeeId { get; set; }
        public string EmpCode { get; set; }
        public string EmpName { get; set; }
        public string GatePassNo { get; set; }
        public int AttStatusId { get; set; }
        public int _AttStatusId { get; set; }
        public string AttStatus { get; set; }
        public string _AttStatus { get; set; }
        public bool isVerify { get; set; }
    }
}
