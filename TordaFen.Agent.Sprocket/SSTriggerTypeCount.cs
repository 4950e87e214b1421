namespace TordaFen.Agent.Sprocket
{
    /// <summary>
    /// A structure that counts all of the different types of triggers registered. 
    /// </summary>
    public struct SSTriggerTypeCount
    {
        private int m_trigHotkeyCount;
        private int m_trigErrCount;
        private int m_trigMsgCount;

        public int HotkeyTypeCount
        {
            get { return m_trigHotkeyCount; }
            set { m_trigHotkeyCount = value; }
        }

        public int ErrTypeCount
        {
            get { return m_trigErrCount; }
            set { m_trigErrCount = value; }
        }

        public int MsgTypeCount
        {
            get { return m_trigMsgCount; }
            set { m_trigMsgCount = value; }
        }


    }
}
