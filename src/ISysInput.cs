using CommonLib;
using CommonLib.IManager;

namespace DllStrgSystemMan
{
    /// <summary>
    /// The channel from a manager to one sibling manager. A request reaches the sibling once its
    /// sink has accepted this input; before that Request returns -1.
    /// </summary>
    public class ISysInput : IManInput
    {
        protected BaseMan m_pMan;
        protected MAN_TYPE m_nDestManType;

        public ISysInput(BaseMan pMan, MAN_TYPE nDestManType)
        {
            m_pMan = pMan;
            m_nDestManType = nDestManType;
        }

        public MAN_TYPE ManType
        {
            get { return m_pMan.m_nManType; }
        }

        public MAN_TYPE DestManType
        {
            get { return m_nDestManType; }
        }

        public BaseMan Man
        {
            get { return m_pMan; }
        }

        public BaseMan DestMan { get; set; }

        public int Request(RequestObj ReqObj)
        {
            BaseMan pDestMan = DestMan;
            if (pDestMan == null)
                return -1;
            return pDestMan.Request(ReqObj);
        }
    }

    /// <summary>
    /// The channel back to a manager that connected its input: answers, events and media frames
    /// are handed to that input's owner.
    /// </summary>
    public class ISysInputSink : IManInputSink
    {
        protected BaseMan m_pMan;
        protected MAN_TYPE m_nDestManType;
        protected IManInput m_pInput;

        public ISysInputSink(BaseMan pMan, MAN_TYPE nDestManType)
        {
            m_pMan = pMan;
            m_nDestManType = nDestManType;
        }

        public MAN_TYPE DestManType
        {
            get { return m_nDestManType; }
        }

        public int AcceptInput(IManInput Input)
        {
            m_pInput = Input;
            Input.DestMan = m_pMan;
            return 0;
        }

        public int OnResponse(RequestObj ResObj)
        {
            return m_pInput.Man.Response(ResObj);
        }

        public int OnEvent(EventObj EvtObj)
        {
            return m_pInput.Man.Event(EvtObj);
        }

        public int OnMedia(MediaObj MedObj)
        {
            return m_pInput.Man.Media(MedObj);
        }
    }
}
