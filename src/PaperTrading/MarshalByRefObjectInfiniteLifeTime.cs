using System;

namespace PaperTrading.Utils
{
    /// <summary>
    /// A remotable object that lives as long as its host holds it.
    /// </summary>
    public class MarshalByRefObjectInfiniteLifeTime : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
