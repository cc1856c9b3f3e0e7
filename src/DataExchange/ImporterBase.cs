/*
 * Base for importers: DoImport returns null unless a subclass overrides it. The protected helpers
 * let subclasses raise progress, error and completion events, each only when a handler is
 * attached.
 */
using System;

using DrabeRen.Common.Utility;

namespace DrabeRen.Framework.DataExchange
{
    public abstract class ImporterBase
    {
        public event Action<string,int> ProgressCallbackEvent;
        public event Action<string> ImportErrorEvent;
        public event Action ImportDoneEvent;


        public virtual Node DoImport(string file)
        {
              return null;
        }

        protected void do_import_done()
        {
            if (ImportDoneEvent != null)
            {
                ImportDoneEvent();
            }
        }

        protected void do_import_error(string msg)
        {
            if(ImportErrorEvent!=null)
            {
                ImportErrorEvent(msg);
            }
        }

        protected void do_import_progress(string msg, int progress)
        {
            if(ProgressCallbackEvent!=null)
            {
                ProgressCallbackEvent(msg, progress);
            }
        }
    }

}
