/*
 * Finds smart cards in PC/SC readers, picks the one whose ZfSn matches, and signs data with it
 * through ReaderRec. InitLst builds ReaderLst with one ReaderRec per reader from a shared
 * SCardContext. Select searches that list by ZfSn, ignoring case, and keeps the match in Reader so
 * later calls can reuse it. Zfd and Sig both run Select with the ZfSn field, so a caller sets
 * ZfSn, and for Sig also ZfPn, before calling them. Known card and reader errors are turned into
 * text in Err with SgWt emptied; other exceptions propagate.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

using PCSC;
using PCSC.Iso7816;

namespace PRIVALIN
{
    public class Signer
    {
        /// <summary>
        /// Err and SgWt are outputs. Sig copies them from the selected ReaderRec, and the error
        /// paths set Err and clear SgWt.
        /// </summary>
        public string Err;

        public string RkSn; 
        public string ZfDa;
        public string ZfVa;
        public string ZfPn;
        public string ZfSn;
        public string PlKy;
        public string SgWt;
        /// <summary>
        /// ReaderLst is the cached enumeration, and null means InitLst must rebuild it. Reader is
        /// the entry chosen by Select, or null.
        /// </summary>
        public ReaderRec[] ReaderLst;
        private ReaderRec Reader;

        public Signer()
        {}
        public void InitLst()
        {
            try
            {
                // One context serves the whole enumeration, and every ReaderRec receives it in
                // Asgn.
                var context = new SCardContext();
                context.Establish(SCardScope.System);

                String[] readerNames = context.GetReaders();

                ReaderLst = new ReaderRec[readerNames.Length];
                for (int n = 0; n < readerNames.Length; n++)
                {
                    try {
                        ReaderLst[n] = new ReaderRec();
                        ReaderLst[n].Asgn(readerNames[n], context);
                    }
                    catch (Exception e)
                    {
                        // Only these three messages are tolerated per reader. Any other exception
                        // stops the enumeration and goes to the outer catch.
                        if (e.Message.StartsWith("Wrong card") |
                            e.Message.StartsWith("The smart card has been removed") |
                            e.Message.StartsWith("The specified reader is not currently available for use."))
                        {
                            // A card that reports "Wrong card", or a reader that fails, stays in the
                            // list with an empty ZfSn, so a non-empty search never matches it and the
                            // other readers are still enumerated.
                            ReaderLst[n].ZfSn = "";
                            ReaderLst[n].ZfVa = "";
                        }
                        else throw e;
                    }
                }
            }
            catch (Exception e)
            {
                // If the enumeration as a whole fails with one of these messages, ReaderLst
                // becomes an empty array rather than null. Callers then loop over zero readers,
                // and Select finds nothing.
                if (e.Message.StartsWith("The smart card has been removed") |
                    e.Message.StartsWith("The specified reader is not currently available for use.") |
                    e.Message.StartsWith("The Smart card resource manager is not running"))
                {
                    Err = e.Message;
                    SgWt = "";
                    ReaderLst = new ReaderRec[0];
                }
                else throw e;
            }
        }

        /// <summary>
        /// The parameter hides the ZfSn field. On the fast path, Reader is reused when its ZfSn
        /// matches ignoring case and ZfOk() still succeeds.
        /// </summary>
        public void Select(string ZfSn)
        {
            try
            {
                if (Reader != null && Reader.ZfSn.ToUpper() == ZfSn.ToUpper()
                    && Reader.ZfOk()) 
                    return;
            }
            catch
            {
                // Any exception on the fast path, such as a null ZfSn on the cached reader, drops
                // both caches so that the loop below enumerates again.
                Reader = null;
                ReaderLst = null;
            }

            // try 2 cycles
            for (int c = 0; c < 2; c++)
            {
                // The first cycle may search a cached list. If that finds no usable reader, the
                // list is dropped and the second cycle enumerates afresh. Example: a card moved to
                // another reader fails against the old list and is found after the rebuild. After
                // two misses Reader stays null.
                if (ReaderLst == null) InitLst();

                Reader = null;
                for (int n = 0; n < ReaderLst.Length; n++)
                {
                    // The first match wins. An entry with an empty ZfSn only matches an empty
                    // search value.
                    if (ReaderLst[n].ZfSn.ToUpper() == ZfSn.ToUpper())
                    {
                        Reader = ReaderLst[n];
                        break;
                    }
                }
                if (Reader != null && Reader.ZfOk()) return;

                Reader = null;
                ReaderLst = null;// extend search.
            }
        }

        /// <summary>
        /// Always enumerates again. Each entry is ZfVa padded to 20 characters, then " | ", then
        /// ZfSn; for example ZfVa "A1" gives "A1" plus 18 spaces, " | " and the serial. After a
        /// tolerated enumeration error the array is empty.
        /// </summary>
        public String[] GetLst()
        {
            InitLst();

            String[] Lst = new String[ReaderLst.Length];
            for (int n = 0; n < ReaderLst.Length; n++)
            {
                Lst[n] = ReaderLst[n].ZfVa.PadRight(20) + " | " + ReaderLst[n].ZfSn;
            }

            return Lst;
        }

        public void Zfd()
        {
            // Both outputs are cleared first, so a failed lookup leaves them empty.
            ZfDa = "";
            ZfVa = "";

            try
            {
                // Any exception from Select becomes a fixed Err text here and is not rethrown.
                Select(ZfSn);
            }
            catch (Exception)
            {
                Err = "Fehler bei Readerzugriff";
                SgWt = "";
                Reader = null;
            }
            
            if (Reader != null) { 
                ZfDa = Reader.ZfDa;
                ZfVa = Reader.ZfVa;
            }

        }

        public void Sig(String Data)
        {
            try
            {
                Select(ZfSn);
            }
            catch (Exception e)
            {
                // The data value "Testsignierung" makes reader access errors propagate to the
                // caller instead of becoming Err.
                if (Data == "Testsignierung")
                {
                    throw e;
                }

                Err = "Fehler bei Readerzugriff";
                SgWt = "";
                Reader = null;
            }

            if (Reader != null)
            {
                // When the ReaderRec holds a non-null PnEr equal to the current ZfPn, no signing
                // is tried and "Pin Fehler" is reported.
                if (Reader.PnEr != null & Reader.PnEr == ZfPn)
                {
                    SgWt = "";
                    Err = "Pin Fehler";
                }
                else
                {

                    try
                    {
                        // ZfPn is handed to the reader before each signing. Err and SgWt are then
                        // copied back from it.
                        Reader.ZfPn = ZfPn;
                        Reader.Sig(Data);
                        Err = Reader.Err;
                        SgWt = Reader.SgWt;
                    }
                    catch (Exception e)
                    {
                        // These three messages and "Wrong PIN len" become German Err texts with
                        // SgWt emptied; any other exception propagates.
                        if (e.Message.StartsWith("The smart card has been removed") |
                            e.Message.StartsWith("The specified reader is not currently available for use.") |
                            e.Message.StartsWith("The Smart card resource manager is not running"))
                        {
                            Err = "Fehler bei Sigierung";
                            SgWt = "";
                        }
                        else if (e.Message.StartsWith("Wrong PIN len"))
                        {
                            Err = "Falsche PIN länge";
                            SgWt = "";
                        }
                        else throw e;
                    }
                }
            }
            else
            {
                SgWt = "";
                Err = "Zertifikat nicht gefunden !";
            }
        }

    }
}
