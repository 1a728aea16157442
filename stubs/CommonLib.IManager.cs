// Stand-in for the outside library CommonLib, namespace CommonLib.IManager: the base of every
// manager the service host loads, and the input/sink channels the managers talk through.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CommonLib.IManager
{
    // A manager's channel to one other manager: requests go through it.
    public interface IManInput
    {
        MAN_TYPE ManType { get; }
        MAN_TYPE DestManType { get; }
        BaseMan Man { get; }
        // Set by the destination's sink when it accepts the input.
        BaseMan DestMan { get; set; }
        int Request(RequestObj ReqObj);
    }

    // A manager's channel back to one other manager: answers, events and media go through it.
    public interface IManInputSink
    {
        MAN_TYPE DestManType { get; }
        int AcceptInput(IManInput Input);
        int OnResponse(RequestObj ResObj);
        int OnEvent(EventObj EvtObj);
        int OnMedia(MediaObj MedObj);
    }

    public abstract class BaseMan : IDisposable
    {
        public MAN_TYPE m_nManType;
        public SERVICE_STATUS m_nStatus;
        protected List<IManInput> m_lstInput = new List<IManInput>();
        protected List<IManInputSink> m_lstInputSink = new List<IManInputSink>();
        private int m_nSeqID;

        public abstract int StartService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int StopService();
        public abstract int ReleaseService();
        public abstract int AcceptInput(IManInput Input);

        public IManInput GetInput(MAN_TYPE nManType)
        {
            foreach (IManInput input in m_lstInput.ToArray())
                if (input.DestManType == nManType)
                    return input;
            return null;
        }

        public IManInputSink GetInputSink(MAN_TYPE nManType)
        {
            foreach (IManInputSink sink in m_lstInputSink.ToArray())
                if (sink.DestManType == nManType)
                    return sink;
            return null;
        }

        public uint GetNextSeqID()
        {
            return (uint)Interlocked.Increment(ref m_nSeqID);
        }

        // A request from another manager.
        public virtual int Request(RequestObj ReqObj)
        {
            return -1;
        }

        // The answer to a request this manager sent.
        public virtual int Response(RequestObj ResObj)
        {
            return -1;
        }

        public virtual int Event(EventObj EvtObj)
        {
            return -1;
        }

        public virtual int Media(MediaObj MedObj)
        {
            return -1;
        }

        // Hands the answer to the manager on top of the requestor stack.
        public int OnResponse(RequestObj ResObj)
        {
            IManInputSink sink = GetInputSink(ResObj.PeekLastManType());
            if (sink == null)
                return -1;
            return sink.OnResponse(ResObj);
        }

        public int OnResponseEx(RequestObj ResObj)
        {
            if (ResObj.PeekLastManType() == m_nManType)
                ResObj.PopRequestor();
            return OnResponse(ResObj);
        }

        protected virtual void Dispose(bool bDisposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
