using System;

namespace BCAXInterface
{
    /// <summary>
    /// An error status of the platform engine, kept as its numeric code.
    /// </summary>
    public class PabeWrapperException : Exception
    {
        private readonly uint m_Error;

        public PabeWrapperException(uint error) : base(string.Format("Platform engine error {0}", error))
        {
            m_Error = error;
        }

        public uint GetError()
        {
            return m_Error;
        }
    }
}
