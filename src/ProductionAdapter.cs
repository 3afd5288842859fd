/*
 * Turns a list of Class_Production items into editable rows and writes what is typed back into
 * those same items. GetView inflates a new ProductionRow on each call and fills the read-only
 * quantity fields and the two edit boxes. It attaches the TextChanged handlers only after the
 * boxes are filled, so filling them writes nothing back to the item. The caller reads the edits
 * from its own list afterwards.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;

namespace IxteDex
{
    public class ProductionAdapter : BaseAdapter<Class_Production>
    {
        List<Class_Production> items;

        public ProductionAdapter(List<Class_Production> items)
        {
            this.items = items;
        }

        public override Class_Production this[int position] => items[position];

        public override int Count => items.Count;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Class_Production item = items[position];
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.ProductionRow, parent, false);
            view.FindViewById<TextView>(Resource.Id.txtSubLineItemNo).Text = item.SubLineItemNo.ToString();
            view.FindViewById<TextView>(Resource.Id.txtSubLineItem).Text = item.SubLineItem;
            view.FindViewById<TextView>(Resource.Id.txtUOM).Text = item.UOM;
            view.FindViewById<TextView>(Resource.Id.txtTargetQty).Text = item.TargetQty.ToString();
            view.FindViewById<TextView>(Resource.Id.txtDoneQty).Text = item.DoneQty.ToString();
            view.FindViewById<TextView>(Resource.Id.txtBalanceQty).Text = item.BalanceQty.ToString();

            // The day's quantity and remarks are typed in the row and kept in its item.
            EditText txtWorkDoneQty = view.FindViewById<EditText>(Resource.Id.txtWorkDoneQty);
            EditText txtRemarks = view.FindViewById<EditText>(Resource.Id.txtRemarks);
            txtWorkDoneQty.Text = item.WorkDoneQty.ToString();
            // isVerify picks which remark field the box shows and, in the handler below, which one
            // it writes: a verified item edits VerifiedRemarks and leaves Remarks as it was.
            txtRemarks.Text = item.isVerify ? item.VerifiedRemarks : item.Remarks;
            txtWorkDoneQty.TextChanged += (s, e) =>
            {
                decimal qty;
                // Text that doesn't parse as a decimal in the current culture, an empty box
                // included, stores 0, not the last valid value.
                item.WorkDoneQty = decimal.TryParse(txtWorkDoneQty.Text, out qty) ? qty : 0;
            };
            txtRemarks.TextChanged += (s, e) =>
            {
                if (item.isVerify)
                    item.VerifiedRemarks = txtRemarks.Text;
                else
                    item.Remarks = txtRemarks.Text;
            };
            return view;
        }
    }
}
