// Replacement for the maker's common library (draberen.common): the application frame
// (SharpApp, its frame events, and OSRender, the one-frame render and real-time render flag).
using System;
using System.Windows.Forms;

namespace DrabeRen.Common.Apps
{
    public class SharpApp
    {
        // No window hosts the engine in a headless run, so there is no app and no control.
        public static SharpApp get() { return null; }

        public Control Control { get; }

        public static event Action Update, Render, RenderWorldBegin, RenderWorldEnd;

        // One editor frame, as the start runs them: Update, the engine's update, then a render.
        public static void RunFrame()
        {
            Update?.Invoke();
            Engine.get().update();
            RenderFrame();
        }

        static bool rendering;

        internal static void RenderFrame()
        {
            if (rendering) return; // a frame asked for inside a frame is that frame
            rendering = true;
            try
            {
                RenderWorldBegin?.Invoke();
                Engine.get().render();
                Render?.Invoke();
                RenderWorldEnd?.Invoke();
            }
            finally { rendering = false; }
        }
    }

    public static class OSRender
    {
        static bool rtr;

        public static event Action<bool> RenderModeChanged;

        // Real-time rendering; off means frames are rendered when asked for.
        public static bool RTR
        {
            get { return rtr; }
            set { if (rtr == value) return; rtr = value; RenderModeChanged?.Invoke(value); }
        }

        public static void RenderFrame() { SharpApp.RenderFrame(); }
    }
}
