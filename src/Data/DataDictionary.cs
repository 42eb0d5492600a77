/*
 * A string-keyed dictionary of arbitrary values that owns them: disposing it disposes each value
 * that implements IDisposable, once. Null and non-disposable values are skipped, and the entries
 * stay in the dictionary.
 */
using System;
using System.Collections.Generic;

namespace WelreTra.Lib.Data
{
    public class DataDictionary:Dictionary<string,Object>,IDisposable
    {
        public DataDictionary()
        : base()
        {
            
        }

        #region IDisposable
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    foreach (Object item in this.Values)
                    {
                        (item as IDisposable)?.Dispose();
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer runs only Dispose(false), which touches no values.
        /// </summary>
        ~DataDictionary()
        {
            Dispose(false);
        }
        #endregion
    }
}
