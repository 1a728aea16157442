/*
 * Keeps an in-memory table of event timestamps for each object, keyed by the m_nUID field of
 * ObjectStatus. ObjectStatusCenter guards its list with a lock on the list itself. AddStatus calls
 * GetStatus and UpdateStatus while holding that lock, which works because a C# lock is reentrant
 * on the same thread. Entries are found by a linear scan on UID, so each operation takes time in
 * proportion to the number of stored objects.
 */
using System;
using System.Collections.Generic;

namespace DllStrgSystemMan
{
    /// <summary>
    /// Holds one object's latest event times as unsigned 32-bit values; the constructor zeroes them
    /// and gives the alarm array eight slots.
    /// </summary>
    class ObjectStatus
    {
        public uint m_nUID;
        public uint m_nEventDuration;
        public uint m_nMotionEventTime;
        public uint m_nAudioDetectionTime;
        public uint m_nVideoLossEventTime;
        /// <summary>
        /// UpdateStatus copies as many slots as the stored array has, so an incoming status needs
        /// an array at least that long.
        /// </summary>
        public uint[] m_arAlarmEventTime;

        public uint m_nIVEventTime;
        public uint m_nFaceDetectionOccurEventTime;
        public uint m_nDefocusedEventTime;
        public uint m_nDigitalAutoTrackingEventTime;
        public uint m_nIVEventType;

        public ObjectStatus()
        {
            m_nEventDuration = 0;
            m_nMotionEventTime = 0;
            m_nAudioDetectionTime = 0;
            m_nVideoLossEventTime = 0;
            m_nFaceDetectionOccurEventTime = 0;
            m_nDefocusedEventTime = 0;
            m_nDigitalAutoTrackingEventTime = 0;
            m_arAlarmEventTime = new uint[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
            m_nIVEventType = 0;
        }
    }

    class ObjectStatusCenter : IDisposable
    {
        protected List<ObjectStatus> m_lstObjectStatus;

        public ObjectStatusCenter()
        {
            m_lstObjectStatus = new List<ObjectStatus>();
        }

        /// <summary>
        /// When the UID is new, the passed instance itself is stored. When the UID already exists,
        /// its fields are copied into the stored entry and the passed object is not kept, so later
        /// changes to it do not reach the center.
        /// </summary>
        public void AddStatus(ObjectStatus Status)
        {
            lock (m_lstObjectStatus)
            {
                if (GetStatus(Status.m_nUID) != null)
                    UpdateStatus(Status);
                else
                    m_lstObjectStatus.Add(Status);   
            }
        }

        public void UpdateStatus(ObjectStatus Status)
        {
            lock (m_lstObjectStatus)
            {
                foreach (ObjectStatus _s in m_lstObjectStatus)
                {
                    if (Status.m_nUID == _s.m_nUID)
                    {
                        _s.m_nEventDuration = Status.m_nEventDuration;
                        _s.m_nMotionEventTime = Status.m_nMotionEventTime;
                        _s.m_nAudioDetectionTime = Status.m_nAudioDetectionTime;
                        _s.m_nVideoLossEventTime = Status.m_nVideoLossEventTime;
                        // The byte count is the destination length times four; a shorter source
                        // array makes Buffer.BlockCopy throw ArgumentException.
                        Buffer.BlockCopy(Status.m_arAlarmEventTime, 0, _s.m_arAlarmEventTime, 0, _s.m_arAlarmEventTime.Length * sizeof(uint));
                        _s.m_nFaceDetectionOccurEventTime = Status.m_nFaceDetectionOccurEventTime;
                        _s.m_nIVEventTime = Status.m_nIVEventTime;
                        _s.m_nIVEventType = Status.m_nIVEventType;
                        _s.m_nDefocusedEventTime = Status.m_nDefocusedEventTime;
                        _s.m_nDigitalAutoTrackingEventTime = Status.m_nDigitalAutoTrackingEventTime;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored instance, not a copy, or null when no entry has this UID; fields
        /// changed through it are changed outside the lock.
        /// </summary>
        public ObjectStatus GetStatus(uint nUID)
        {
            ObjectStatus tmpObjectStatus=null;
            lock (m_lstObjectStatus)
            {
                foreach (ObjectStatus _s in m_lstObjectStatus)
                {
                    if (_s.m_nUID == nUID)
                    {
                        tmpObjectStatus = _s;
                        break;
                    }
                }
            }
            return tmpObjectStatus;
        }

        public void DeleteStatus(uint nUID)
        {
            lock (m_lstObjectStatus)
            {
                foreach (ObjectStatus _s in m_lstObjectStatus)
                {
                    if (_s.m_nUID == nUID)
                    {
                        // The break right after Remove is required, because continuing a foreach
                        // over a modified List throws InvalidOperationException. Only the first
                        // entry with the UID is removed.
                        m_lstObjectStatus.Remove(_s);
                        break;
                    }
                }
            }
        }

        public void DeleteAllStatus()
        {
            lock (m_lstObjectStatus)
                m_lstObjectStatus.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_lstObjectStatus.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
