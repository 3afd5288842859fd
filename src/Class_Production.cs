/*
 * Holds one sub-line item's production figures. ProductionAdapter shows the target, done and
 * balance quantities read-only, and writes WorkDoneQty and either Remarks or VerifiedRemarks
 * (chosen by isVerify) back as the row is edited.
 */
namespace IxteDex
{
    public class Class_Production
    {
        public int SubLineItemId { get; set; }
        public int SubLineItemNo { get; set; }
        public string SubLineItem { get; set; }
        public string UOM { get; set; }
        public decimal TargetQty { get; set; }
        public decimal DoneQty { get; set; }
        public decimal _WorkDoneQty { get; set; }
        public decimal WorkDoneQty { get; set; }
        public decimal BalanceQty { get; set; }
        public string Remarks { get; set; }
        public string VerifiedRemarks { get; set; }
        public string VerifiedById { get; set; }
        public bool isVerify { get; set; }
    }
}
