using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 서버 시험들은 환경변수(PAI_SERVER·PAI_NO_UPDATE)를 잠시 바꾸기도 하므로 다른 시험과 겹쳐 돌지 않는다.
    [CollectionDefinition("Server", DisableParallelization = true)]
    public class ServerCollection { }

    /// <summary>
    /// 화면 시험용 UI 스레드(STA, 메시지 루프). 이 스레드에서 뜬 모달 창(MessageBox·확인 창)은
    /// 타이머가 찾아 OnModal 에 넘기고, 아무도 맡지 않으면 '예/확인'으로 닫는다. 본 창은 Seen 에 남는다.
    /// </summary>
    internal sealed class ServerUi : IDisposable
    {
        private readonly Thread _thread;
        private Control _marshal;
        private UiContext _ctx;

        // Mono 의 WindowsFormsSynchronizationContext 는 처음 만든 스레드 하나에 묶여 있어서(정적),
        // 시험마다 새 UI 스레드를 쓰면 await 뒤가 죽은 스레드로 간다 — 이 스레드에 묶인 문맥을 쓴다.
        private sealed class UiContext : SynchronizationContext
        {
            private readonly Control _c;
            public UiContext(Control c) { _c = c; }
            public override void Post(SendOrPostCallback d, object state) =>
                _c.BeginInvoke(new Action(() => { SetSynchronizationContext(this); d(state); }));
            public override void Send(SendOrPostCallback d, object state) => _c.Invoke(new Action(() => d(state)));
            public override SynchronizationContext CreateCopy() => this;
        }
        private readonly HashSet<Form> _handled = new HashSet<Form>();
        public readonly List<string> Seen = new List<string>();
        public Func<Form, bool> OnModal;

        public ServerUi()
        {
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _marshal = new Control();
                _marshal.CreateControl();
                // Control 생성자가 깔아 두는 WindowsFormsSynchronizationContext 도 (정적 필드로) 이 스레드에 보낸다
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, _marshal);
                _ctx = new UiContext(_marshal);
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) => { SynchronizationContext.SetSynchronizationContext(_ctx); Sweep(); };
                t.Start();
                ready.Set();
                Application.Run();
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            ready.Wait();
        }

        private void Sweep()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!f.Modal || !f.Visible || f.InvokeRequired || _handled.Contains(f)) continue;
                _handled.Add(f);
                lock (Seen) Seen.Add(Describe(f));
                if (OnModal != null && OnModal(f)) continue;
                f.DialogResult = DialogResult.Yes;
            }
        }

        // 창 제목 + (MessageBox 면) 본문
        private static string Describe(Form f)
        {
            var texts = f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f) as string).Where(s => !string.IsNullOrEmpty(s));
            return f.Text + " | " + string.Join(" ", texts);
        }

        public T Call<T>(Func<T> f) => (T)_marshal.Invoke(new Func<T>(() => { SynchronizationContext.SetSynchronizationContext(_ctx); return f(); }));
        public void Do(Action a) => Call(() => { a(); return 0; });

        public void WaitFor(Func<bool> cond, int ms = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (Call(cond)) return;
                Thread.Sleep(50);
            }
            throw new TimeoutException("기다린 상태가 오지 않음. 본 창: " + string.Join(" / ", Seen));
        }

        public bool SawText(string s) { lock (Seen) return Seen.Any(x => x.Contains(s)); }

        public static T F<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        public static void Invoke(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        public void Dispose()
        {
            // Mono 의 ExitThread 는 끝내라는 알림(WM_QUIT)을 첫 UI 스레드의 창으로 보내서 이 스레드의 루프는 남아 돈다
            // (남은 루프들이 X 이벤트를 서로 가로채 화면이 멈춘다) — 이 스레드의 창으로 직접 보낸다.
            var asm = typeof(Control).Assembly;
            var msg = asm.GetType("System.Windows.Forms.Msg");
            var post = asm.GetType("System.Windows.Forms.XplatUI")?.GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            try { Do(() => { Application.ExitThread(); post?.Invoke(null, new object[] { _marshal.Handle, Enum.ToObject(msg, 0x12), IntPtr.Zero, IntPtr.Zero }); }); } catch { }
            _thread.Join(5000);
        }
    }
}
