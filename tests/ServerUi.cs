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
        // Mono 의 WinForms 는 처음 쓴 UI 스레드에 묶인 것(WindowsFormsSynchronizationContext 의 invoke 컨트롤)이 있어서,
        // 그 스레드가 끝나면 뒤 시험의 await 뒤가 죽은 스레드로 가 멈춘다 — UI 스레드는 프로세스에 하나, 시험마다 창만 닫는다.
        private static Thread _thread;
        private static Control _marshal;
        private static UiContext _ctx;
        private static ServerUi _current;

        // 이 UI 스레드에 묶인 동기화 문맥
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
            _current = this;
            if (_thread != null) return;
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _marshal = new Control();
                _marshal.CreateControl();
                _ctx = new UiContext(_marshal);
                // 폼을 만들 때 Mono 가 까는 WindowsFormsSynchronizationContext(정적, 첫 UI 스레드에 묶임)도 이 스레드로 보낸다.
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, _marshal);
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) => { SynchronizationContext.SetSynchronizationContext(_ctx); _current?.Sweep(); };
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
            // 이 시험이 띄운 창을 모두 치운다(닫기 확인 없이).
            try { Do(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired).ToArray()) f.Dispose(); }); } catch { }
            _current = null;
        }
    }
}
