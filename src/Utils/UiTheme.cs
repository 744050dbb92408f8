using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 화면이 쓰는 빛과 버튼 느낌 — 이 프로그램의 각 화면이 같은 팔레트와 같은 버튼 모양을 씁니다.
    /// 기조: 회색 중립 + 초록 포인트.
    /// </summary>
    public static class UiTheme
    {
        // ---- 빛 ----------------------------------------------------------------------------

        /// <summary>포인트 초록과 그 짙은·옅은 색.</summary>
        public static readonly Color Accent = Color.FromArgb(31, 122, 109);          // #1f7a6d — 초록, 포인트
        public static readonly Color AccentDark = Color.FromArgb(25, 109, 97);       // #196d61 — Accent보다 짙게(버튼 위에 마우스)
        public static readonly Color AccentSoft = Color.FromArgb(228, 241, 239);     // #e4f1ef — Accent의 옅은 바탕

        /// <summary>머리 띠의 바탕과 글씨.</summary>
        public static readonly Color Header = Color.FromArgb(43, 52, 64);            // #2b3440 — 머리 띠 바탕
        public static readonly Color HeaderText = Color.FromArgb(232, 235, 238);     // #e8ebee — 머리 띠 글씨
        public static readonly Color HeaderSub = Color.FromArgb(141, 153, 166);      // #8d99a6 — 머리 띠 보조 글씨

        /// <summary>창·패널 바탕과 테두리.</summary>
        public static readonly Color Window = Color.FromArgb(250, 250, 250);         // #fafafa — 창 바탕
        public static readonly Color Surface = Color.White;                          // #ffffff — 패널·목록 바탕
        public static readonly Color SurfaceAlt = Color.FromArgb(242, 243, 244);     // #f2f3f4 — 옅은 회색 바탕
        public static readonly Color Border = Color.FromArgb(224, 226, 229);         // #e0e2e5 — 기본 테두리
        public static readonly Color BorderStrong = Color.FromArgb(200, 204, 209);   // #c8ccd1 — 보조 버튼 테두리

        /// <summary>글씨 빛.</summary>
        public static readonly Color Text = Color.FromArgb(38, 43, 49);              // #262b31 — 본문 글씨
        public static readonly Color TextSub = Color.FromArgb(105, 112, 121);        // #697079 — 보조 글씨
        public static readonly Color TextFaint = Color.FromArgb(152, 159, 168);      // #989fa8 — 흐린 글씨

        /// <summary>상태 빛 — 성공·경고·위험과 그 옅은 바탕.</summary>
        public static readonly Color Ok = Color.FromArgb(31, 122, 109);              // #1f7a6d — 초록
        public static readonly Color OkSoft = Color.FromArgb(228, 241, 239);         // #e4f1ef
        public static readonly Color Warn = Color.FromArgb(168, 113, 43);            // #a8712b
        public static readonly Color WarnSoft = Color.FromArgb(248, 239, 224);       // #f8efe0
        public static readonly Color Danger = Color.FromArgb(176, 74, 63);           // #b04a3f
        public static readonly Color DangerSoft = Color.FromArgb(247, 232, 230);     // #f7e8e6

        /// <summary>명령 창 꼴 출력의 바탕·글빛.</summary>
        public static readonly Color ConsoleBack = Color.FromArgb(20, 24, 28);       // 어두운 회색 바탕
        public static readonly Color ConsoleText = Color.FromArgb(174, 184, 194);    // #aeb8c2

        /// <summary>명령 창 꼴 출력의 상태 빛.</summary>
        public static readonly Color ConsoleOk = Color.FromArgb(95, 199, 174);       // #5fc7ae — 밝은 초록
        public static readonly Color ConsoleHead = Color.FromArgb(232, 235, 238);     // #e8ebee
        public static readonly Color ConsoleWarn = Color.FromArgb(211, 163, 92);     // #d3a35c
        public static readonly Color ConsoleError = Color.FromArgb(211, 121, 110);   // #d3796e

        // ---- 버튼 느낌 -----------------------------------------------------------------------

        public static void StylePrimary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Accent;
            btn.ForeColor = Color.White;
            btn.FlatAppearance.MouseOverBackColor = AccentDark;
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>보조 버튼 — 흰 바탕 + 얇은 회색 테두리.</summary>
        public static void StyleSecondary(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = BorderStrong;
            btn.BackColor = Surface;
            btn.ForeColor = Text;
            btn.FlatAppearance.MouseOverBackColor = SurfaceAlt;
            btn.Cursor = Cursors.Hand;
        }

        public static void StyleQuiet(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = SurfaceAlt;
            btn.ForeColor = TextSub;
            btn.FlatAppearance.MouseOverBackColor = Border;
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>위험 처리 버튼 — 평소에는 색이 옅고, 마우스를 올리면 조금 짙어집니다.</summary>
        public static void StyleDangerGhost(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = DangerSoft;
            btn.ForeColor = Danger;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 219, 216);
            btn.Cursor = Cursors.Hand;
        }

        public static void StyleDangerSolid(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Danger;
            btn.ForeColor = Color.White;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(154, 63, 53);
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// 표 셀에 설정 여부를 색으로 표시 — 설정됨은 초록, 아니면 경고 빛. 선택되어도 같은 색을 유지합니다.
        /// </summary>
        public static void StyleConfigStatusCell(DataGridViewCell cell, bool configured)
        {
            cell.Style.BackColor = configured ? OkSoft : WarnSoft;
            cell.Style.ForeColor = configured ? Ok : Warn;
            cell.Style.SelectionBackColor = configured ? OkSoft : WarnSoft;
            cell.Style.SelectionForeColor = configured ? Ok : Warn;
        }

        // ---- 머리 띠 — 제목과 단계 표시 ------------------------------------------------------

        /// <summary>머리 띠의 높이.</summary>
        public const int HeaderHeight = 80;

        /// <summary>화면 위쪽 머리 띠 — 제목과 세 단계(지난 단계 ✓, 지금 단계는 굵게 + 밑줄).</summary>
        public static Panel CreateHeaderBand(string title, int activeStep)
        {
            var band = new Panel
            {
                Dock = DockStyle.Top,
                Height = HeaderHeight,
                BackColor = Header
            };

            var lblTitle = new Label
            {
                Text = title,
                AutoSize = true,
                Location = new System.Drawing.Point(18, 12),
                ForeColor = HeaderText,
                BackColor = Header,
                Font = new System.Drawing.Font("맑은 고딕", 11f, System.Drawing.FontStyle.Bold)
            };
            band.Controls.Add(lblTitle);

            string[] stepLabels = { "프린터 검색", "드라이버 설정", "설치" };
            int sx = 18;
            for (int i = 0; i < 3; i++)
            {
                int step = i + 1;
                bool isActive = step == activeStep;
                bool isDone = step < activeStep;
                string mark = isDone ? "✓ " : string.Format("{0}  ", step);
                var lblStep = new Label
                {
                    Text = mark + stepLabels[i],
                    AutoSize = true,
                    Location = new System.Drawing.Point(sx, 50),
                    BackColor = Header,
                    // 지금 단계는 굵게·밝게, 지난 단계는 초록, 남은 단계는 흐리게.
                    Font = new System.Drawing.Font("맑은 고딕", 9f, isActive ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
                    ForeColor = isActive ? HeaderText : (isDone ? ConsoleOk : HeaderSub)
                };
                band.Controls.Add(lblStep);

                int w = lblStep.PreferredWidth;
                if (isActive)
                {
                    var bar = new Panel
                    {
                        BackColor = Accent,
                        Location = new System.Drawing.Point(sx - 4, 80 - 7),
                        Size = new System.Drawing.Size(w + 8, 3)
                    };
                    band.Controls.Add(bar);
                }
                sx += w + 30;
            }

            return band;
        }

        /// <summary>단계 번호를 담는 동그란 초록 배지(24×24).</summary>
        public static Label CreateStepBadge(string text)
        {
            var badge = new Label
            {
                Text = text,
                Size = new System.Drawing.Size(24, 24),
                BackColor = Accent,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("맑은 고딕", 9f, System.Drawing.FontStyle.Bold)
            };
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(0, 0, 24, 24);
                badge.Region = new Region(path);
            }
            return badge;
        }
    }
}
