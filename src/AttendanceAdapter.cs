/*
 * Feeds a list of Class_Attendance records to a list view. GetView inflates a new AttendanceRow
 * layout on every call and copies the record's EmpCode, EmpName, GatePassNo and AttStatus into its
 * four text views. The caller's list is held by reference, so Count and the indexer follow later
 * changes to it.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;

namespace IxteDex
{
    public class AttendanceAdapter : BaseAdapter<Class_Attendance>
    {
        List<Class_Attendance> items;

        public AttendanceAdapter(List<Class_Attendance> items)
        {
            this.items = items;
        }

        public override Class_Attendance this[int position] => items[position];

        public override int Count => items.Count;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.AttendanceRow, parent, false);
            view.FindViewById<TextView>(Resource.Id.txtEmpCode).Text = items[position].EmpCode;
            view.FindViewById<TextView>(Resource.Id.txtEmpName).Text = items[position].EmpName;
            view.FindViewById<TextView>(Resource.Id.txtGatePassNo).Text = items[position].GatePassNo;
            view.FindViewById<TextView>(Resource.Id.txtAttStatus).Text = items[position].AttStatus;
            return view;
        }
    }
}
