/*
 * Shares one game instance across every test class in the "Game" collection and drives it frame by
 * frame from a dedicated thread instead of MonoGame's own run loop. Each call into the game goes
 * through Run, which queues a delegate on that thread's work queue, blocks the test thread until
 * it finishes and rethrows any exception wrapped. Frames, Press, Hold, HoldAxis, Unplug and
 * Restart all funnel through Run. Input comes from a VirtualPad registered through SDL's virtual
 * joystick API, so the game reads its pad through the same SDL event path as a physical one. The
 * constructor snapshots the writable static fields of three game types before the first GameApp
 * exists, and Restart writes those values back so a new GameApp starts as in a fresh process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace SelroBex.Tests
{
    /// <summary>
    /// xUnit creates one GameFixture for all classes marked [Collection("Game")] and runs those
    /// classes one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    // One GameApp for the whole run, on its own thread (the GL context lives there), with a virtual SDL pad in slot 1.
    public class GameFixture : IDisposable
    {
        public GameApp Game { get; private set; }
        public string StoragePath { get; private set; }
        /// <summary>
        /// Set by Start after one frame: true when initial loading had not yet completed by then.
        /// </summary>
        public bool LoadingShownFirst { get; private set; }
        public int MenuAtStart { get; private set; }

        /// <summary>
        /// The single consumer thread runs the queued actions in order, so no two actions overlap.
        /// </summary>
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread thread;
        VirtualPad pad;
        readonly Type asyncCalc = typeof(GameApp).Assembly.GetType("SelroBex.AsyncCalcEntityHelper");
        /// <summary>
        /// Const and readonly fields are left out, so Restart only rewrites fields that can be
        /// assigned at run time.
        /// </summary>
        readonly Dictionary<FieldInfo, object> initialStatics;

        public GameFixture()
        {
            // A fresh temp folder per run keeps storage from earlier runs out of the tests, and it
            // stays the same across Restart, so anything saved there survives a restart.
            StoragePath = Path.Combine(Path.GetTempPath(), "avatararena-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(StoragePath);
            Environment.SetEnvironmentVariable("AVATARARENA_STORAGE", StoragePath);
            // Reading the fields runs the types' static initializers, so the snapshot holds the
            // values a new process starts with, taken before Start has changed anything.
            initialStatics = new[] { typeof(GameApp), typeof(TConfiguration), asyncCalc }
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
            // The loop ends only after Dispose calls CompleteAdding.
            thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
            thread.Start();
            // The GameApp is built on the worker thread, so everything created with it, and every
            // later frame, belongs to that thread.
            Run(Start);
        }

        void Start()
        {
            Game = new GameApp();
            Game.IsFixedTimeStep = false; // one Update per frame: a button held for a frame is read once
            pad = new VirtualPad();
            // Two frames are stepped: after the first, LoadingShownFirst records whether loading
            // was still in progress; after the second, the current menu id is recorded.
            Step();
            LoadingShownFirst = !GameApp.initLoadCompleted;
            Step();
            MenuAtStart = GameApp.iMenu.getCurrentMenu();
        }

        // Runs the frame as MonoGame's own SDL loop does: events, Tick, queued GL work.
        void Step()
        {
            // Both members are reached by reflection; pumping SDL events first lets a button set
            // on the virtual pad reach the input state before this frame's Update.
            object platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, null);
            Game.RunOneFrame();
            // Drains work that other threads queued for the game thread, such as GL calls from a
            // background load; those threads wait until this runs.
            typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")
                .GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Must not be called from inside an action already on the game thread: the wait would then
        /// block the only thread that could run the new action.
        /// </summary>
        public void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // done.Set runs after the catch, so the waiting test thread is released even when
                // the action throws.
                work.Add(() => { try { action(); } catch (Exception e) { error = e; } done.Set(); });
                done.Wait();
            }
            if (error != null)
                throw new Exception("on the game thread", error);
        }

        public void Frames(int n)
        {
            // All n frames run inside one queued action, which costs a single round trip to the
            // game thread.
            Run(() => { for (int i = 0; i < n; i++) Step(); });
        }

        public bool FramesUntil(Func<bool> condition, int maxFrames)
        {
            // The condition runs on the test thread between frames. It is checked again for the
            // result, so a condition already true returns true after zero frames, and maxFrames
            // 1200 allows at most 1200 frames.
            for (int i = 0; i < maxFrames && !condition(); i++)
                Frames(1);
            return condition();
        }

        // Holds the buttons for one frame, releases them, then lets a menu change and the button cooldown pass.
        public void Press(Buttons buttons)
        {
            Hold(buttons);
            Frames(1);
            // A zero Buttons value releases every button.
            Hold(0);
            Stopwatch time = Stopwatch.StartNew();
            int frames = 0;
            // Runs at least two frames, then keeps stepping until 650 ms have passed; with 10 ms
            // frames that is about 65 frames.
            while (frames++ < 2 || time.ElapsedMilliseconds < 650)
                Frames(1);
        }

        public void Hold(Buttons buttons)
        {
            Run(() => pad.Set(buttons));
        }

        public void Unplug()
        {
            Run(() => pad.Detach());
        }

        // SDL's axis order: left X, left Y (up is negative), right X, right Y, left trigger, right trigger.
        public void HoldAxis(int axis, short value)
        {
            Run(() => pad.SetAxis(axis, value));
        }

        // A new program: the old one is disposed, the static state starts from its defaults as in a new process.
        public void Restart()
        {
            Run(() =>
            {
                // Each step below runs on the game thread inside one action, so no test code sees
                // a half-reset state.
                if (GameApp.gameRunning)
                    GameApp.terminateGame();
                asyncCalc.GetMethod("Terminate").Invoke(null, null);
                Thread.Sleep(200);
                Game.Dispose();
                // The new GameApp built by Start sees the snapshot values instead of those the
                // previous game left behind.
                foreach (var field in initialStatics)
                    field.Key.SetValue(null, field.Value);
                asyncCalc.GetMethod("Clear").Invoke(null, null);
                // Called directly, not through Run, because this code already runs on the game
                // thread. It also makes a new VirtualPad, so a pad detached by Unplug is replaced.
                Start();
            });
        }

        /// <summary>
        /// The game is disposed on its own thread; closing the queue afterwards ends the consumer
        /// loop so Join returns.
        /// </summary>
        public void Dispose()
        {
            Run(() => Game.Dispose());
            work.CompleteAdding();
            thread.Join();
        }
    }

    // A game controller attached through SDL's virtual joystick driver, in the SDL library MonoGame loaded.
    class VirtualPad
    {
        delegate int AttachVirtual(int type, int naxes, int nbuttons, int nhats);
        delegate IntPtr JoystickOpen(int deviceIndex);
        delegate int SetVirtualButton(IntPtr joystick, int button, byte value);
        delegate int DetachVirtual(int deviceIndex);
        delegate int SetVirtualAxis(IntPtr joystick, int axis, short value);

        /// <summary>
        /// The index in this array is the SDL button number, so Buttons.Start is button 6, and the
        /// array length sets the pad's button count of 15.
        /// </summary>
        static readonly Buttons[] order = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton, Buttons.Start,
            Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

        readonly IntPtr joystick;
        readonly SetVirtualButton setButton;
        readonly DetachVirtual detach;
        readonly int index;
        readonly SetVirtualAxis setAxis;

        public VirtualPad()
        {
            // Reads the process's own memory map, where each mapped file's path starts at the
            // first '/', and takes the first libSDL2 entry; loading that path binds these calls to
            // the SDL instance MonoGame already loaded. First throws if no such library is mapped.
            string path = File.ReadAllLines("/proc/self/maps").Select(l => l.Substring(l.IndexOf('/') < 0 ? l.Length : l.IndexOf('/')))
                .First(p => Path.GetFileName(p).StartsWith("libSDL2"));
            IntPtr lib = NativeLibrary.Load(path);
            // Type 1 is SDL's game-controller joystick type; 6 axes match the axis order described
            // above HoldAxis, and there are no hats. The result is the new device's index.
            index = Get<AttachVirtual>(lib, "SDL_JoystickAttachVirtual")(1, 6, order.Length, 0);
            // The opened handle is what the button and axis setters write to.
            joystick = Get<JoystickOpen>(lib, "SDL_JoystickOpen")(index);
            setButton = Get<SetVirtualButton>(lib, "SDL_JoystickSetVirtualButton");
            detach = Get<DetachVirtual>(lib, "SDL_JoystickDetachVirtual");
            setAxis = Get<SetVirtualAxis>(lib, "SDL_JoystickSetVirtualAxis");
        }

        static T Get<T>(IntPtr lib, string name)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));
        }

        public void SetAxis(int axis, short value)
        {
            setAxis(joystick, axis, value);
        }

        public void Detach()
        {
            detach(index);
        }

        /// <summary>
        /// Every button is written on each call, so any button not in the flags is released.
        /// </summary>
        public void Set(Buttons buttons)
        {
            for (int i = 0; i < order.Length; i++)
                setButton(joystick, i, (byte)((buttons & order[i]) != 0 ? 1 : 0));
        }
    }
}
