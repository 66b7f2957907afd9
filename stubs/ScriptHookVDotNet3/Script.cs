// Stand-in for the game's script host API (GTA): the base class of a script; the host raises its events.
using System;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        protected int Interval { get; set; }

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);

        internal void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));

        internal void RaiseKeyUp(Keys key) => KeyUp?.Invoke(this, new KeyEventArgs(key));

        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }
}
