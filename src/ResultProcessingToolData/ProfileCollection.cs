using System;
using System.Collections.Generic;
using System.Threading;

namespace ResultProcessingToolData
{
    /// <summary>
    /// The processing profiles in order. <see cref="Changed"/> is raised on the thread that created the
    /// collection when profiles or their files change.
    /// </summary>
    public class ProfileCollection
    {
        private readonly List<DeserializationProfile> mProfiles = new List<DeserializationProfile>();
        private readonly SynchronizationContext mContext = SynchronizationContext.Current;
        private int mChangePending;

        public event EventHandler Changed;

        public IList<DeserializationProfile> Profiles
        {
            get { return mProfiles.AsReadOnly(); }
        }

        public void Add(DeserializationProfile profile)
        {
            Insert(mProfiles.Count, profile);
        }

        /// <summary>
        /// Inserts a profile; its name must be unique in the collection.
        /// </summary>
        public void Insert(int index, DeserializationProfile profile)
        {
            profile.ValidateName(profile.Name, this);
            profile.Collection = this;
            mProfiles.Insert(index, profile);
            RaiseChanged();
        }

        /// <summary>
        /// Pauses a profile and removes it.
        /// </summary>
        public void Remove(DeserializationProfile profile)
        {
            profile.Active = false;
            mProfiles.Remove(profile);
            profile.Collection = null;
            RaiseChanged();
        }

        internal void Post(Action action)
        {
            if (mContext != null)
            {
                mContext.Post(state => action(), null);
            }
            else
            {
                action();
            }
        }

        internal void RaiseChanged()
        {
            if (Interlocked.Exchange(ref mChangePending, 1) == 0)
            {
                Post(() =>
                {
                    mChangePending = 0;
                    Changed?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }
}
