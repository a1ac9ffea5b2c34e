using System;

namespace Avalanche.Common
{
    /// <summary>
    /// Argument checks shared by the resource managers.
    /// </summary>
    public static class Requires
    {
        public static void NotNull(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
