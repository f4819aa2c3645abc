using System;

namespace PRIVALIN
{
    /// <summary>
    /// Every field starts non-null or zero so BelPkt can pack a record without null checks.
    /// ProductNumber also carries voucher links.
    /// </summary>
    public class TpiRec
    {
        public String ProductNumber;
        public String Description;
        public Decimal Quantity;
        public Decimal VATRate;
        public Decimal Amount;
        public String Pid;

        public TpiRec()
        {
            ProductNumber = "";
            Description = "";
            Quantity = 0;
            VATRate = 0;
            Amount = 0;
            Pid = "";
        }
    }
}
