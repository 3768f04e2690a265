/*
 * Builds the fixed set of built-in grip pets: one dot-mode entry and eleven 32×32 pixel pets whose
 * animation frames are painted in code every time the list is built. Each pixel pet defines a
 * palette of one-character keys and a local draw function that paints one frame onto a fresh
 * PixelCanvas32 from pose parameters. It then collects the frames into per-state lists. Ten of the
 * pets go through CreateBuiltInPixelPet, which adds shared lowercase prop colors and derives the
 * feed, pet, hungry, full and satisfied states by copying and shifting chosen idle and react
 * frames, then drawing props over them. The wooden-fish pet builds its definition and all its
 * state lists itself. A frame is 32 strings of 32 characters, where '.' means an empty pixel, and
 * all drawing clips silently at the canvas edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// Holds no state: each call to BuildBuiltInPets repaints every frame and creates new definitions,
/// palettes and frame lists, so one result can be changed without affecting the next.
/// </summary>
internal static class BuiltInGripPetFactory
{
    /// <summary>
    /// Returns twelve definitions in the order of the Add calls, with the dot-mode handle first.
    /// The initial capacity of 12 matches that count.
    /// </summary>
    public static List<GripPetDefinition> BuildBuiltInPets()
    {
        var list = new List<GripPetDefinition>(12);
        // The dot-mode entry has no Pixel data. It is described only by Mode "dots", with one
        // frame per second and no bounce.
        list.Add(new GripPetDefinition
        {
            SchemaVersion = 2,
            Id = "dots",
            Name = "经典圆点",
            NameEn = "Classic Dots",
            Author = "TalroVik",
            Description = "极简六点拖动手柄",
            Mode = "dots",
            Fps = 1,
            BouncePx = 0,
            IsBuiltIn = true
        });
        // Each Create call paints all of that pet's frames right away, so the time this method
        // takes grows with the total number of frames across all pets.
        list.Add(CreateElecMousePet());
        list.Add(CreateChompBallPet());
        list.Add(CreatePixelCatPet());
        list.Add(CreateArcadeGhostPet());
        list.Add(CreateCyberBotPet());
        list.Add(CreateHappySlimePet());
        list.Add(CreateMarioPet());
        list.Add(CreateLuigiPet());
        list.Add(CreateIronManPet());
        list.Add(CreateZeldaPet());
        list.Add(CreateWoodenFishPet());
        return list;
    }

    // ═══════════════════════════ 电电鼠 32×32 ═══════════════════════════

    private static GripPetDefinition CreateElecMousePet()
    {
        // 状态：
        //  idle     ：待机，亮眼、耳朵微动、眨眼循环
        //  react    ：点击兴奋，身体弹跳、电花闪烁
        //  drag     ：拖拽，脚蹬晃动、速度线
        //  sleep    ：无交互闲置，闭眼打盹 + zzz
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#2B2118",
            ["K"] = "#1E1E22",
            ["Y"] = "#FFD426",
            ["L"] = "#FFF08A",
            ["D"] = "#E8A60C",
            ["R"] = "#FF3B30",
            ["W"] = "#FFFFFF",
            ["C"] = "#38BDF8",
            ["Z"] = "#FEF08A",
            ["P"] = "#FB7185",
            ["B"] = "#94A3B8"
        };

        // 基础站姿
        // spark: 是否显示电花
        // bodyDy: 身体整体上下偏移
        List<string> DrawMouse(int bodyDy, int earSkew, bool blink, bool happyEyes, bool spark, bool dragPose, bool sleepPose, int phase)
        {
            // A fresh canvas starts with every cell '.', so each frame is painted from nothing and
            // no pixels carry over between calls.
            var c = new PixelCanvas32();

            // The sleep pose uses absolute coordinates and returns before the standing pose is
            // drawn, so bodyDy, earSkew, blink, phase and the other flags have no effect on it.
            if (sleepPose)
            {
                // 侧躺熟睡（横向布局）
                c.FillEllipse(16, 22, 10, 7, 'Y');
                // Later fills overwrite earlier ones cell by cell. This darker lower ellipse
                // replaces the bottom of the body, and the lighter one above then sits over both.
                c.FillEllipse(16, 24, 9, 4, 'D');
                c.FillEllipse(15, 19, 6, 3, 'L');
                // 耳朵折叠
                c.FillTriangle(7, 17, 3, 21, 9, 22, 'Y');
                // Each folded ear is a body-colored triangle with a smaller dark triangle painted
                // over its outer tip. The right-hand pair mirrors the left around the body's
                // center.
                c.FillTriangle(4, 20, 3, 21, 6, 21, 'K');
                c.FillTriangle(25, 17, 29, 21, 23, 22, 'Y');
                c.FillTriangle(28, 20, 29, 21, 26, 21, 'K');
                // The outline is added after every body shape but before the face, so the eyes,
                // cheeks and Zzz drawn next have no border of their own. The 'O' ring follows only
                // the sleeping silhouette.
                c.AddOutline('O');
                // 闭眼
                c.DrawLine(11, 21, 13, 21, 'K');
                c.DrawLine(19, 21, 21, 21, 'K');
                // 红点
                c.FillRect(9, 22, 2, 2, 'R');
                c.FillRect(21, 22, 2, 2, 'R');
                c.Set(16, 22, 'P');
                // zzz
                c.DrawZzz(22, 7, 'B');
                // Both Z glyphs are drawn after the outline and so float without a border. The
                // larger one covers columns 22–25 and rows 7–10.
                c.DrawSmallZ(18, 11, 'C');
                return c.ToRows();
            }

            // cy is the head's center row and moves the whole standing figure. For example, bodyDy
            // −3 in a react frame gives cy 14 and lifts every part three rows.
            int cy = 17 + bodyDy;
            // earSkew moves both ear tips symmetrically. At +1 the left tip is at x 6 and the
            // right at x 25, and −1 spreads them to 4 and 27.
            int leftEarX = 5 + earSkew;
            int rightEarX = 26 - earSkew;

            // 耳朵
            int earTopY = dragPose ? 3 - 1 : 3 + bodyDy; // 拖拽时耳朵略高
            // earTopY, computed just above, is fixed at row 2 while dragging whatever bodyDy is,
            // and otherwise starts from row 3 plus bodyDy. The ears are painted before the head,
            // so the head ellipse later covers their bases.
            c.FillTriangle(leftEarX, earTopY, 8, cy - 4, 13, cy - 6, 'Y');
            // The dark tip is a small triangle four rows tall that starts at the ear tip and leans
            // inward. On the right ear the x offsets are subtracted to mirror it.
            c.FillTriangle(leftEarX, earTopY, leftEarX + 2, earTopY + 4, leftEarX + 4, earTopY + 2, 'K');
            c.FillTriangle(rightEarX, earTopY, 23, cy - 4, 18, cy - 6, 'Y');
            c.FillTriangle(rightEarX, earTopY, rightEarX - 2, earTopY + 4, rightEarX - 4, earTopY + 2, 'K');

            // 尾巴（右下）
            int tailWig = (phase % 2 != 0) ? 1 : 0;
            // The tail is two thick segments. tailWig, set just above to 1 on odd phases, raises
            // the joint and the tip by one row, so the tail flicks between frames.
            c.DrawThickLine(23, cy + 5, 27, cy + 1 - tailWig, 'D');
            // DrawThickLine adds copies shifted one column right and one row down, so the tail
            // ends up about two pixels wide.
            c.DrawThickLine(26, cy + 1 - tailWig, 29, cy - 3 - tailWig, 'Y');

            // 身体
            c.FillEllipse(16, cy + 5, 8, 6, 'Y');
            // This darker ellipse, painted after the body, shades only its lower part. The head
            // painted next overlaps the top of the body.
            c.FillEllipse(16, cy + 8, 7, 3, 'D');

            // 头部
            c.FillEllipse(16, cy - 1, 9, 7, 'Y');
            // The eyes are drawn later over the forehead highlight and cover its lower-left part.
            c.FillEllipse(14, cy - 4, 5, 3, 'L'); // 额头高光

            // 脚（拖拽时蹬动）
            if (dragPose)
            {
                // wig flips sign each phase. Even phases raise the left foot and lower the right,
                // and odd phases do the reverse. The side paws move the other way from the feet on
                // the same side.
                int wig = (phase % 2 == 0) ? -1 : 1;
                c.FillEllipse(11, cy + 10 + wig, 2, 3, 'D');
                c.FillEllipse(20, cy + 10 - wig, 2, 3, 'D');
                c.FillEllipse(7, cy + 3 - wig, 2, 2, 'Y');
                c.FillEllipse(25, cy + 3 + wig, 2, 2, 'Y');
            }
            else
            {
                // Standing feet use a vertical radius of 2 instead of the kicking feet's 3, so
                // they look shorter.
                c.FillEllipse(11, cy + 10, 2, 2, 'D');
                c.FillEllipse(20, cy + 10, 2, 2, 'D');
            }

            // The outline is added here so that the cheeks, eyes, mouth and effects drawn
            // afterwards sit on top without their own border. Moving this call lower would put a
            // ring around those details as well.
            c.AddOutline('O');

            // 红色腮
            c.FillEllipse(10, cy + 2, 2, 2, 'R');
            // The cheeks are painted over the already outlined head, so they stay inside the
            // border.
            c.FillEllipse(22, cy + 2, 2, 2, 'R');

            // With spark set, one pixel just above the center of each cheek turns to the 'Z'
            // color.
            if (spark)
            {
                c.Set(10, cy + 1, 'Z'); // 电花闪白
                c.Set(22, cy + 1, 'Z');
            }

            // 眼睛
            if (happyEyes)
            {
                // happyEyes is checked before blink. Each eye is a three-pixel caret whose middle
                // pixel sits one row higher.
                c.Set(11, cy - 1, 'K'); c.Set(12, cy - 2, 'K'); c.Set(13, cy - 1, 'K'); // ^
                c.Set(18, cy - 1, 'K'); c.Set(19, cy - 2, 'K'); c.Set(20, cy - 1, 'K');
            }
            else if (blink)
            {
                // A closed eye is a three-pixel line on cy−1, the bottom row of an open eye.
                c.DrawLine(11, cy - 1, 13, cy - 1, 'K');
                c.DrawLine(18, cy - 1, 20, cy - 1, 'K');
            }
            else
            {
                // Open eyes are 3×3 dark squares covering rows cy−3 to cy−1, each with a white
                // glint in its top-left corner.
                c.FillRect(11, cy - 3, 3, 3, 'K');
                c.FillRect(18, cy - 3, 3, 3, 'K');
                c.Set(11, cy - 3, 'W');
                c.Set(18, cy - 3, 'W');
            }

            // 鼻子 + 嘴
            c.Set(16, cy, 'K');
            // The open mouth appears whenever happyEyes or spark is set, and every react frame
            // sets spark, so all react frames show it.
            if (happyEyes || spark)
            {
                // 张嘴放电
                c.FillRect(15, cy + 1, 2, 2, 'P');
            }
            else
            {
                // The closed mouth is two pixels one row below the nose, on either side of it.
                c.Set(15, cy + 1, 'O');
                c.Set(17, cy + 1, 'O');
            }

            // 放电火花与闪电
            if (spark)
            {
                // The sparkles swap rows and colors each phase. On even phases the left one is at
                // row 8 and the right at row 10. On odd phases they are at rows 11 and 7.
                c.DrawSparkle(3, 8 + (phase % 2) * 3, phase % 2 == 0 ? 'C' : 'Z');
                c.DrawSparkle(28, 7 + ((phase + 1) % 2) * 3, phase % 2 == 0 ? 'Z' : 'C');
                // The bolts are at fixed positions and do not follow bodyDy.
                c.DrawBolt(2, 19, 'C');
                c.DrawBolt(28, 18, 'Z');
            }
            // 拖拽速度流线
            else if (dragPose)
            {
                // The speed lines sit on fixed rows that ignore bodyDy. The left line alternates
                // between rows 10 and 12, and the right between 15 and 13.
                c.DrawLine(2, 10 + (phase % 2) * 2, 5, 10 + (phase % 2) * 2, 'C');
                c.DrawLine(27, 13 + ((phase + 1) % 2) * 2, 30, 13 + ((phase + 1) % 2) * 2, 'C');
            }

            // ToRows copies the grid into 32 new strings, so the canvas can be thrown away after
            // this.
            return c.ToRows();
        }

        // ---- idle（6 帧循环）----
        var idle = new List<List<string>>
        {
            DrawMouse(0, 0,  false, false, false, false, false, 0),
            DrawMouse(0, 1,  false, false, false, false, false, 1),
            DrawMouse(-1, 1, false, false, false, false, false, 2),
            DrawMouse(0, 0,  true,  false, false, false, false, 3),
            DrawMouse(0, -1, false, false, false, false, false, 4),
            DrawMouse(1, 0,  false, false, false, false, false, 5),
        };

        // ---- react（6 帧触发反应）----
        var react = new List<List<string>>
        {
            DrawMouse(1, -1, false, false, true, false, false, 0),
            DrawMouse(-2, 1, false, true, true, false, false, 1),
            DrawMouse(-3, 2, false, true, true, false, false, 2),
            DrawMouse(-2, 1, false, true, true, false, false, 3),
            DrawMouse(0, 0,  false, true, true, false, false, 4),
            DrawMouse(0, 0,  false, false, true, false, false, 5),
        };

        // ---- drag（4 帧拖拽蹬腿）----
        var drag = new List<List<string>>
        {
            DrawMouse(-1, -1, false, false, false, true, false, 0),
            DrawMouse(-2, 0,  false, false, false, true, false, 1),
            DrawMouse(-1, 1,  false, false, false, true, false, 2),
            DrawMouse(-2, 0,  true,  false, false, true, false, 3),
        };

        // ---- sleep（1 帧闭眼打盹）----
        var sleep = new List<List<string>>
        {
            DrawMouse(0, 0, true, false, false, false, true, 0),
        };

        // The trailing arguments give CreateBuiltInPixelPet a default rate of 8, a bounce of 1.2,
        // and idle, react and drag rates of 7.5, 10 and 10. Sleep and the derived states get the
        // fixed rates set inside that method.
        return CreateBuiltInPixelPet("elec-mouse", "电电鼠", "Spark Mouse",
            "32×32 高清多状态电电鼠：待机抖耳眨眼、交互蹦跳放电、拖拽悬空蹬腿、闲置打盹休眠",
            palette, 8, 1.2, idle, react, drag, sleep, 7.5, 10, 10);
    }

    // ═══════════════════════════ 吃豆小子 32×32 ═══════════════════════════

    private static GripPetDefinition CreateChompBallPet()
    {
        // Palette keys belong to each pet, so the same letter can stand for different colors in
        // different pets. Only the lowercase keys added in CreateBuiltInPixelPet are shared by all
        // of them.
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#2B2118",
            ["Y"] = "#FFCA18",
            ["L"] = "#FFF29C",
            ["D"] = "#E09600",
            ["K"] = "#1E1E22",
            ["W"] = "#FFFFFF",
            ["R"] = "#FF5A5F",
            ["C"] = "#38BDF8",
            ["G"] = "#FDE047",
            ["B"] = "#94A3B8"
        };

        // mouthOpen: 0~9 张嘴幅度
        List<string> DrawChomp(int dy, int mouthOpen, int pelletX, bool blink,
            bool goggles, bool sparkle, bool sleepPose, int phase)
        {
            // The ball is centered at x 14, left of the middle, which leaves room on the right for
            // the mouth wedge and the pellet.
            var c = new PixelCanvas32();
            int ccx = 14;
            int ccy = 16 + dy;

            // Sleep returns early with a fixed ball that has its mouth closed. dy, mouthOpen,
            // pelletX and phase are ignored.
            if (sleepPose)
            {
                c.FillEllipse(16, 19, 10, 9, 'Y');
                c.FillEllipse(16, 22, 9, 5, 'D');
                c.FillEllipse(13, 14, 5, 3, 'L');
                c.AddOutline('O');
                c.DrawLine(13, 17, 16, 17, 'K');
                c.Set(18, 19, 'R'); c.Set(19, 19, 'R');
                c.DrawZzz(23, 6, 'B');
                c.DrawSmallZ(19, 10, 'C');
                return c.ToRows();
            }

            // The body is a circle of radius 10 around (14, ccy), spanning columns 4–24. The dark
            // ellipse and highlight are painted over it.
            c.FillEllipse(ccx, ccy, 10, 10, 'Y');
            c.FillEllipse(ccx, ccy + 4, 9, 5, 'D');
            // 高光
            c.FillEllipse(ccx - 3, ccy - 5, 4, 2, 'L');

            // 嘴巴切片（吃豆模式：向右剪掉一个扇形）
            if (mouthOpen > 0)
            {
                // The wedge is cut one column at a time from the center out to ccx+12, two columns
                // past the body's right edge, so any opening above zero breaks through the side.
                for (int i = 0; i <= 12; i++)
                {
                    // Integer division gives the half-height of the cut at distance i. For
                    // mouthOpen 6, i = 3 gives 2, i = 9 gives 6 and i = 12 gives 8. At i = 0 or 1
                    // the result is 0, so only the center row is cleared.
                    int spread = mouthOpen * i / 9;
                    // Writing '.' erases body pixels. Because this happens before AddOutline, the
                    // outline then also runs along the inside edges of the mouth.
                    for (int y = -spread; y <= spread; y++)
                        c.Set(ccx + i, ccy + y, '.');
                }
            }

            // This is the only outline call for the awake ball, so the eye, blush, pellet and
            // effects drawn after it have no border.
            c.AddOutline('O');

            // 眼睛
            if (goggles)
            {
                // 护目镜
                c.FillRect(ccx - 2, ccy - 6, 8, 4, 'O');
                // The goggles are an outline-colored 8×4 box holding a 6×2 lens with one white
                // glint. They replace the eye, so blink has no effect while goggles is set.
                c.FillRect(ccx - 1, ccy - 5, 6, 2, 'C');
                c.Set(ccx, ccy - 5, 'W');
                // 拖拽气流
                c.DrawLine(1, ccy - 4 + (phase % 2), 4, ccy - 4 + (phase % 2), 'C');
                // The middle streak stays on one row, while the two streaks around it move one row
                // in opposite directions each phase.
                c.DrawLine(0, ccy + 1, 3, ccy + 1, 'G');
                c.DrawLine(1, ccy + 5 - (phase % 2), 4, ccy + 5 - (phase % 2), 'C');
            }
            else if (blink)
            {
                // The closed eye is a four-pixel line on ccy−4, the bottom row of the open eye.
                c.DrawLine(ccx - 1, ccy - 4, ccx + 2, ccy - 4, 'K');
            }
            else
            {
                // The open eye is a 3×3 square on rows ccy−6 to ccy−4 with a white top-left glint.
                c.FillRect(ccx - 1, ccy - 6, 3, 3, 'K');
                c.Set(ccx - 1, ccy - 6, 'W');
            }

            // 腮红
            c.FillRect(ccx - 4, ccy + 1, 2, 2, 'R');

            // 能量豆
            if (pelletX > 0 && pelletX < 30)
            {
                // Only a pelletX from 1 to 29 draws the pellet. Frames that pass 0, such as the
                // just-eaten react frame and every drag frame, show none. The pellet is drawn
                // after the outline and after the mouth cut, so it sits unbordered inside or
                // beyond the opening.
                c.FillEllipse(pelletX, ccy, 2, 2, 'G');
                // The highlight is one pixel up and to the left of the pellet's center.
                c.Set(pelletX - 1, ccy - 1, 'W');
            }

            // 交互：充能光效
            if (sparkle)
            {
                // The two sparkles bob two rows in opposite phase, so consecutive react frames
                // alternate.
                c.DrawSparkle(26, 7 + (phase % 2) * 2, 'G');
                c.DrawSparkle(5, 6 + ((phase + 1) % 2) * 2, 'C');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawChomp(0, 2, 27, false, false, false, false, 0),
            DrawChomp(0, 3, 27, false, false, false, false, 1),
            DrawChomp(-1, 2, 27, false, false, false, false, 2),
            DrawChomp(0, 1, 27, true, false, false, false, 3),
            DrawChomp(0, 2, 27, false, false, false, false, 4),
            DrawChomp(1, 3, 27, false, false, false, false, 5),
        };

        // react: 猛烈吃豆动作（大张嘴 → 合嘴 → 能量豆闪）
        var react = new List<List<string>>
        {
            DrawChomp(0, 6, 26, false, false, true, false, 0),  // 大张嘴
            DrawChomp(-1, 8, 23, false, false, true, false, 1), // 超大张嘴附近
            DrawChomp(-2, 4, 20, false, false, true, false, 2),
            DrawChomp(-1, 1, 0, false, false, true, false, 3),  // 吃掉豆子
            DrawChomp(0, 7, 27, false, false, true, false, 4),
            DrawChomp(0, 3, 25, false, false, true, false, 5),
        };

        // 拖拽：护目镜 + 向前冲刺
        var drag = new List<List<string>>
        {
            DrawChomp(-1, 5, 0, false, true, false, false, 0),
            DrawChomp(0, 7, 0, false, true, false, false, 1),
            DrawChomp(1, 4, 0, false, true, false, false, 2),
            DrawChomp(0, 6, 0, false, true, false, false, 3),
        };

        var sleep = new List<List<string>>
        {
            DrawChomp(0, 0, 0, true, false, false, true, 0),
        };

        // This pet uses a default rate of 8, a bounce of 1.0, and idle, react and drag rates of
        // 7.0, 10.5 and 10.
        return CreateBuiltInPixelPet("chomp-ball", "吃豆小子", "Chomp Ball",
            "32×32 高清吃豆小子：待机轻嚼、交互猛吃能量豆、拖拽护目镜冲刺、闲置微笑休眠",
            palette, 8, 1.0, idle, react, drag, sleep, 7.0, 10.5, 10);
    }

    // ═══════════════════════════ 像素橘猫 32×32 ═══════════════════════════

    private static GripPetDefinition CreatePixelCatPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#3A2316",
            ["A"] = "#F59E3F",
            ["L"] = "#FDE0A6",
            ["D"] = "#D97719",
            ["C"] = "#FFF8EB",
            ["P"] = "#FF7BA0",
            ["K"] = "#1E1E22",
            ["W"] = "#FFFFFF",
            ["B"] = "#94A3B8"
        };

        // heartReact takes priority over blink for the eyes and swaps the feet for raised paws.
        // tailPhase matters only through tailPhase % 3.
        List<string> DrawCat(int dy, int tailPhase, bool blink, bool heartReact, bool dragPose, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            int cx = 16;
            int cy = 16 + dy;

            // The sleep pose is a fixed curled layout that ignores dy, tailPhase and the other
            // flags, and it returns before the standing pose.
            if (sleepPose)
            {
                // 侧躺蜷缩睡觉
                c.FillEllipse(16, 22, 10, 6, 'A');
                c.FillEllipse(16, 24, 9, 3, 'D');
                c.FillEllipse(12, 19, 6, 5, 'A');
                // 耳朵贴脸
                c.FillTriangle(7, 13, 7, 18, 11, 16, 'A');
                // The two folded ears mirror each other around x 12, the center of the sleeping
                // head.
                c.FillTriangle(17, 13, 17, 18, 13, 16, 'A');
                // 粉色耳尖
                c.Set(8, 15, 'P');
                c.Set(16, 15, 'P');
                // The pink ear tips are set before the outline, so they stay inside the border.
                // The closed eyes, nose and Z glyphs come after it.
                c.AddOutline('O');
                // 闭眼
                c.DrawLine(9, 20, 11, 20, 'K');
                c.DrawLine(13, 20, 15, 20, 'K');
                c.Set(12, 21, 'P'); // 猫鼻
                c.DrawZzz(21, 7, 'B');
                c.DrawSmallZ(18, 11, 'B');
                return c.ToRows();
            }

            // 尾巴摇动（后背拖尾）
            int tailX = 25 + ((tailPhase % 3) == 0 ? 0 : (tailPhase % 3 == 1) ? 1 : -1);
            // tailX, set just above, cycles through 25, 26 and 24 as tailPhase % 3 goes 0, 1, 2.
            // The tail is painted before the body so the body hides its root.
            c.DrawThickLine(22, cy + 7, tailX, cy + 3, 'A');
            c.DrawThickLine(tailX, cy + 3, tailX + 1, cy - 1, 'D');
            // One lighter tip pixel sits a row above the end of the second segment.
            c.Set(tailX + 1, cy - 2, 'C');

            // 耳朵
            c.FillTriangle(7, cy - 11, 7, cy - 4, 13, cy - 6, 'A');
            // The ears are painted before the head ellipse, which then covers their lower corners.
            // Smaller pink triangles fill each ear's inside.
            c.FillTriangle(25, cy - 11, 25, cy - 4, 19, cy - 6, 'A');
            c.FillTriangle(8, cy - 9, 8, cy - 5, 11, cy - 6, 'P');
            c.FillTriangle(24, cy - 9, 24, cy - 5, 21, cy - 6, 'P');

            // 身体
            c.FillEllipse(cx, cy + 6, 8, 6, 'A');
            // A lighter belly patch is painted inside the body ellipse, and the head drawn next
            // overlaps its top.
            c.FillEllipse(cx, cy + 7, 5, 4, 'C');

            // 头部
            c.FillEllipse(cx, cy - 1, 9, 7, 'A');
            // The muzzle patch sits below the head's center, where the nose and mouth are drawn
            // later.
            c.FillEllipse(cx, cy + 2, 5, 3, 'C');

            // 额头条纹
            c.DrawLine(16, cy - 7, 16, cy - 5, 'D');
            // Three short stripes on the forehead, one straight down the middle and two slanting
            // on either side.
            c.DrawLine(13, cy - 6, 14, cy - 5, 'D');
            c.DrawLine(19, cy - 6, 18, cy - 5, 'D');

            // 脚
            if (heartReact)
            {
                // While reacting, the paws are raised beside the head at row cy+2 and no feet are
                // drawn.
                c.FillEllipse(8, cy + 2, 2, 2, 'C');
                c.FillEllipse(24, cy + 2, 2, 2, 'C');
            }
            else if (dragPose)
            {
                // During a drag both paws shift one pixel sideways in the same direction, and the
                // direction flips each phase.
                int wig = (phase % 2 == 0) ? -1 : 1;
                c.FillEllipse(12 + wig, cy + 11, 2, 2, 'C');
                c.FillEllipse(20 + wig, cy + 11, 2, 2, 'C');
            }
            else
            {
                c.FillEllipse(12, cy + 11, 2, 2, 'C');
                c.FillEllipse(20, cy + 11, 2, 2, 'C');
            }

            // All body parts get their border here, before the eyes, nose, blush and hearts.
            c.AddOutline('O');

            // 眼睛
            if (heartReact)
            {
                // 开心眯眼
                c.Set(11, cy - 1, 'K'); c.Set(12, cy - 2, 'K'); c.Set(13, cy - 1, 'K');
                c.Set(19, cy - 1, 'K'); c.Set(20, cy - 2, 'K'); c.Set(21, cy - 1, 'K');
            }
            else if (blink)
            {
                c.DrawLine(11, cy - 1, 13, cy - 1, 'K');
                c.DrawLine(19, cy - 1, 21, cy - 1, 'K');
            }
            else
            {
                // Open eyes are 3×3 squares with a white glint in the top-left corner.
                c.FillRect(11, cy - 3, 3, 3, 'K');
                c.FillRect(19, cy - 3, 3, 3, 'K');
                c.Set(11, cy - 3, 'W');
                c.Set(19, cy - 3, 'W');
            }

            // 猫鼻 + 嘴
            c.Set(16, cy + 1, 'P');
            // Two outline-colored pixels below the nose form the mouth.
            c.Set(15, cy + 2, 'O'); c.Set(17, cy + 2, 'O');

            // 腮红
            c.Set(9, cy + 1, 'P');
            c.Set(23, cy + 1, 'P');

            // 交互：冒爱心
            if (heartReact)
            {
                // 4 + phase % 2 means 4 + (phase % 2), because % binds tighter. The two hearts bob
                // one row in opposite phase.
                c.DrawHeart(3, 4 + phase % 2, 'P');
                c.DrawHeart(24, 3 + (phase + 1) % 2, 'P');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawCat(0, 0, false, false, false, false, 0),
            DrawCat(0, 1, false, false, false, false, 1),
            DrawCat(-1, 2, false, false, false, false, 2),
            DrawCat(0, 1, true, false, false, false, 3),
            DrawCat(0, 0, false, false, false, false, 4),
            DrawCat(1, 2, false, false, false, false, 5),
        };

        var react = new List<List<string>>
        {
            DrawCat(1, 1, false, true, false, false, 0),
            DrawCat(-2, 2, false, true, false, false, 1),
            DrawCat(-3, 0, false, true, false, false, 2),
            DrawCat(-2, 1, false, true, false, false, 3),
            DrawCat(0, 2, false, true, false, false, 4),
            DrawCat(0, 0, false, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawCat(-1, 0, false, false, true, false, 0),
            DrawCat(-2, 1, false, false, true, false, 1),
            DrawCat(-1, 2, false, false, true, false, 2),
            DrawCat(-2, 1, true, false, true, false, 3),
        };

        var sleep = new List<List<string>> { DrawCat(0, 0, true, false, false, true, 0) };

        // This pet uses a default rate of 7.5, a bounce of 1.0, and idle, react and drag rates of
        // 7.0, 9.5 and 9.5.
        return CreateBuiltInPixelPet("pixel-cat", "像素橘猫", "Pixel Cat",
            "32×32 高清像素橘猫：待机摇尾眨眼、交互举爪冒爱心、拖拽晃爪、闲置蜷缩打盹",
            palette, 7.5, 1.0, idle, react, drag, sleep, 7.0, 9.5, 9.5);
    }

    // ═══════════════════════════ 像素小幽灵 32×32 ═══════════════════════════

    private static GripPetDefinition CreateArcadeGhostPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#3B1D36",
            ["G"] = "#FF6B6B",
            ["L"] = "#FFA8A8",
            ["D"] = "#E04848",
            ["W"] = "#FFFFFF",
            ["B"] = "#1D4ED8",  // 深蓝色瞳仁
            ["C"] = "#38BDF8",
            ["Y"] = "#FDE047",
            ["P"] = "#F472B6",
            ["Z"] = "#94A3B8"
        };

        // pupilDx moves the pupils sideways, and wavePhase shifts the wavy hem. reactStar is
        // checked before dragZoom.
        List<string> DrawGhost(int dy, int pupilDx, int wavePhase, bool reactStar, bool dragZoom, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            // The ghost is centered one row higher than most pets, at 15 plus dy.
            int cy = 15 + dy;

            // 核心身体（圆头顶 + 矩形中段）
            c.FillEllipse(16, cy - 2, 9, 9, 'G');
            // The rectangle under the head circle spans columns 7–25, the same width as the
            // radius-9 circle around x 16, so the sides run straight down.
            c.FillRect(7, cy - 2, 19, 11, 'G');
            // 顶光
            c.FillEllipse(13, cy - 6, 4, 2, 'L');

            // 底部波浪裙摆
            c.FillRect(7, cy + 5, 19, 4, 'D');
            // The hem is computed for each body column from 7 to 25.
            for (int x = 7; x <= 25; x++)
            {
                // wavePhase moves the sine wave by 2.2 columns per step, and 0.65 sets the spacing
                // between crests. With wavePhase 0, x = 9 gives an argument of 1.3 and v ≈ 0.96,
                // so rows cy+9 and cy+10 are filled. At x = 7, v is 0 and nothing changes.
                double v = Math.Sin((x - 7 + wavePhase * 2.2) * 0.65);
                // Values above 0.2 add one fringe row below the rectangle, and values above 0.6
                // add a second, so the tips are longer at the crests.
                if (v > 0.2) c.Set(x, cy + 9, 'D');
                if (v > 0.6) c.Set(x, cy + 10, 'D');
                // Values below −0.5 erase a cell from the last row of the dark band, leaving
                // notches in the troughs.
                if (v < -0.5) c.Set(x, cy + 8, '.');
            }

            // Sleep still draws the full body and hem. The nightcap is added before the outline,
            // so it gets the same border.
            if (sleepPose)
            {
                // 头顶的睡帽 + 帽顶白球
                c.FillTriangle(9, cy - 9, 23, cy - 9, 25, cy - 13, 'C');
                // The pompom centered at x 26 spans x 24–28, reaching beyond the cap's tip at x
                // 25.
                c.FillEllipse(26, cy - 13, 2, 2, 'W');
            }

            // The body, hem and any nightcap are outlined together, and every face detail comes
            // after.
            c.AddOutline('O');

            // The sleeping face is drawn after the outline, and the function returns before the
            // open eyes and effects.
            if (sleepPose)
            {
                // 闭眼偷笑
                c.DrawLine(11, cy - 1, 14, cy - 1, 'O');
                c.DrawLine(18, cy - 1, 21, cy - 1, 'O');
                c.FillRect(10, cy + 1, 2, 1, 'P');
                c.FillRect(20, cy + 1, 2, 1, 'P');
                c.DrawZzz(22, 4, 'Z');
                return c.ToRows();
            }

            // 眼睛（小方眼，带瞳仁可动）
            c.FillEllipse(12, cy - 1, 3, 3, 'W');
            c.FillEllipse(20, cy - 1, 3, 3, 'W');
            // pupilDx of −1, 0 or 1 moves each 2×2 pupil across the white, which spans columns
            // 9–15 on the left eye, so the ghost seems to glance sideways.
            c.FillRect(12 + pupilDx, cy - 1, 2, 2, 'B');
            c.FillRect(20 + pupilDx, cy - 1, 2, 2, 'B');

            // reactStar is checked first, so the blush and sparkles replace the drag streaks if
            // both are set.
            if (reactStar)
            {
                // 腮红 + 星光
                c.FillRect(9, cy + 2, 2, 1, 'P');
                c.FillRect(21, cy + 2, 2, 1, 'P');
                c.DrawSparkle(3, 6 + (phase % 2) * 2, 'Y');
                c.DrawSparkle(28, 7 + ((phase + 1) % 2) * 2, 'C');
            }
            else if (dragZoom)
            {
                // 拖拽气流
                c.DrawLine(1, cy - 2 + (phase % 2), 5, cy - 2 + (phase % 2), 'C');
                // The two streaks move one row in opposite directions each phase.
                c.DrawLine(2, cy + 4 - (phase % 2), 5, cy + 4 - (phase % 2), 'Y');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawGhost(0, 0, 0, false, false, false, 0),
            DrawGhost(-1, 1, 1, false, false, false, 1),
            DrawGhost(-1, 1, 2, false, false, false, 2),
            DrawGhost(0, 0, 3, false, false, false, 3),
            DrawGhost(1, -1, 4, false, false, false, 4),
            DrawGhost(0, -1, 5, false, false, false, 5),
        };

        var react = new List<List<string>>
        {
            DrawGhost(-1, 0, 0, true, false, false, 0),
            DrawGhost(-3, 1, 1, true, false, false, 1),
            DrawGhost(-3, -1, 2, true, false, false, 2),
            DrawGhost(-2, 1, 3, true, false, false, 3),
            DrawGhost(-1, 0, 4, true, false, false, 4),
            DrawGhost(0, 0, 5, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawGhost(-1, 1, 0, false, true, false, 0),
            DrawGhost(-2, 1, 2, false, true, false, 1),
            DrawGhost(-1, 1, 4, false, true, false, 2),
            DrawGhost(0, 1, 5, false, true, false, 3),
        };

        // The sleep frame is drawn one row lower than the idle rest pose.
        var sleep = new List<List<string>> { DrawGhost(1, 0, 0, false, false, true, 0) };

        // This pet uses a default rate of 8, a bounce of 1.5, and idle, react and drag rates of
        // 8.0, 10 and 11.
        return CreateBuiltInPixelPet("arcade-ghost", "小幽灵", "Arcade Ghost",
            "32×32 高清复古小幽灵：待机波浪悬浮张望、交互星光雀跃、拖拽加速飘移、闲置睡帽打盹",
            palette, 8, 1.5, idle, react, drag, sleep, 8.0, 10, 11);
    }

    // ═══════════════════════════ 像素小机器 32×32 ═══════════════════════════

    private static GripPetDefinition CreateCyberBotPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#1E293B",
            ["M"] = "#E2E8F0",
            ["S"] = "#94A3B8",
            ["W"] = "#FFFFFF",
            ["V"] = "#0F172A",
            ["C"] = "#22D3EE",
            ["G"] = "#34D399",
            ["P"] = "#FB7185",
            ["F"] = "#FB923C",
            ["Y"] = "#FDE047"
        };

        // faceMode is compared against literal strings. Any value other than "heart", "blink" or
        // "happy" draws the normal eyes.
        List<string> DrawBot(int dy, string faceMode, bool antennaBright, bool jetFlame, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            int cy = 16 + dy;

            // 天线
            c.DrawLine(16, cy - 11, 16, cy - 8, 'S');
            // When antennaBright is set, the bulb alternates between two colors on even and odd
            // phases. Otherwise it uses the body gray.
            c.FillEllipse(16, cy - 12, 2, 2, antennaBright ? (phase % 2 == 0 ? 'C' : 'G') : 'S');

            // 侧盖甲板
            c.FillRect(5, cy - 4, 2, 6, 'S');
            // The side plates stick out two columns beyond each side of the head.
            c.FillRect(25, cy - 4, 2, 6, 'S');

            // 头部与额带
            c.FillRect(7, cy - 8, 18, 13, 'M');
            // The head covers columns 7–24 and rows cy−8 to cy+4, with a white band across its
            // top.
            c.FillRect(8, cy - 7, 16, 2, 'W');
            // 肩甲板
            c.FillRect(7, cy + 2, 18, 3, 'S');
            // 胸部
            c.FillRect(10, cy + 5, 12, 6, 'M');
            // The chest's bottom two rows are painted over in gray.
            c.FillRect(10, cy + 9, 12, 2, 'S');
            // 脚
            if (!jetFlame)
            {
                // The feet are left out when the jets are on, so the flames drawn later start
                // right under the chest.
                c.FillRect(11, cy + 11, 3, 2, 'S');
                c.FillRect(18, cy + 11, 3, 2, 'S');
            }

            // The body is outlined here. The visor, face, core and flames all come after, so none
            // of them get a border.
            c.AddOutline('O');

            // 面罩屏幕
            c.FillRect(9, cy - 5, 14, 7, 'V');

            // The dark visor filled just above appears in every mode and every face is drawn on
            // it. The sleeping face is a four-pixel crescent, and the function returns before the
            // core light and jets.
            if (sleepPose)
            {
                // 月牙休眠灯
                c.Set(15, cy - 3, 'C');
                c.Set(14, cy - 2, 'C');
                c.Set(14, cy - 1, 'C');
                c.Set(15, cy, 'C');
                c.DrawZzz(23, 3, 'S');
                return c.ToRows();
            }

            // Sleep never reaches these checks because sleepPose returns first, so the "sleep"
            // string passed for the sleep frame is not compared.
            if (faceMode == "heart")
            {
                // 爱心屏幕
                c.DrawHeart(13, cy - 4, 'P');
                // The 5×4 heart at x 13 sits roughly centered in the visor, which spans columns
                // 9–22. The two sparkles bob in opposite phase.
                c.DrawSparkle(3, 6 + (phase % 2) * 2, 'C');
                c.DrawSparkle(28, 7 + ((phase + 1) % 2) * 2, 'G');
            }
            else if (faceMode == "blink")
            {
                // The closed eyes are two four-pixel lines in the eye color.
                c.DrawLine(11, cy - 2, 14, cy - 2, 'C');
                c.DrawLine(18, cy - 2, 21, cy - 2, 'C');
            }
            else if (faceMode == "happy")
            {
                // 笑脸
                c.Set(11, cy - 1, 'G'); c.Set(12, cy - 2, 'G'); c.Set(13, cy - 1, 'G');
                c.Set(18, cy - 1, 'G'); c.Set(19, cy - 2, 'G'); c.Set(20, cy - 1, 'G');
            }
            else
            {
                // 正常
                c.FillRect(11, cy - 3, 3, 3, 'C');
                c.FillRect(18, cy - 3, 3, 3, 'C');
                c.Set(11, cy - 3, 'W');
                c.Set(18, cy - 3, 'W');
            }

            // 核心
            c.FillRect(15, cy + 7, 2, 2, antennaBright ? 'C' : 'G');

            if (jetFlame)
            {
                // 拖拽时的双脚喷射火焰
                int f = 3 + (phase % 2) * 2;
                // f, set just above, is 3 on even phases and 5 on odd ones. Each flame points down
                // from a 5-pixel base at row cy+12 to a tip at cy+12+f. For dy −3 on an odd phase
                // that is rows 25 to 30.
                c.FillTriangle(11, cy + 12, 15, cy + 12, 13, cy + 12 + f, 'F');
                c.FillTriangle(17, cy + 12, 21, cy + 12, 19, cy + 12 + f, 'F');
                // 火焰内芯
                c.Set(13, cy + 13, 'Y');
                c.Set(19, cy + 13, 'Y');
            }

            return c.ToRows();
        }

        // The idle cycle mixes bright and dim antenna frames with one blink and one happy frame,
        // so the antenna flickers unevenly.
        var idle = new List<List<string>>
        {
            DrawBot(0, "normal", true, false, false, 0),
            DrawBot(0, "normal", false, false, false, 1),
            DrawBot(-1, "normal", true, false, false, 2),
            DrawBot(0, "blink", true, false, false, 3),
            DrawBot(0, "normal", false, false, false, 4),
            DrawBot(1, "happy", true, false, false, 5),
        };

        // react: 爱心屏幕
        var react = new List<List<string>>
        {
            DrawBot(0, "happy", true, false, false, 0),
            DrawBot(-2, "heart", true, false, false, 1),
            DrawBot(-3, "heart", true, false, false, 2),
            DrawBot(-2, "heart", true, false, false, 3),
            DrawBot(-1, "happy", true, false, false, 4),
            DrawBot(0, "happy", true, false, false, 5),
        };

        // drag: 喷射推进
        var drag = new List<List<string>>
        {
            DrawBot(-2, "happy", true, true, false, 0),
            DrawBot(-3, "normal", true, true, false, 1),
            DrawBot(-2, "happy", true, true, false, 2),
            DrawBot(-3, "normal", true, true, false, 3),
        };

        // sleepPose returns before faceMode is read, so the "sleep" string has no effect on this
        // frame.
        var sleep = new List<List<string>> { DrawBot(1, "sleep", false, false, true, 0) };

        // This pet uses a default rate of 8, a bounce of 1.0, and idle, react and drag rates of
        // 7.5, 10 and 11.
        return CreateBuiltInPixelPet("cyber-bot", "像素小机器", "Cyber Bot",
            "32×32 高清像素小机器：待机霓虹闪烁、交互爱心屏幕、拖拽喷射推进、闲置月牙休眠",
            palette, 8, 1.0, idle, react, drag, sleep, 7.5, 10, 11);
    }

    // ═══════════════════════════ 元气果冻史莱姆 32×32 ═══════════════════════════

    private static GripPetDefinition CreateHappySlimePet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#0C4A6E",
            ["S"] = "#38BDF8",
            ["L"] = "#BAE6FD",
            ["D"] = "#0284C7",
            ["W"] = "#FFFFFF",
            ["K"] = "#0F172A",
            ["P"] = "#FB7185",
            ["Y"] = "#FDE047",
            ["B"] = "#94A3B8"
        };

        // rx, ry and cy set the body ellipse directly, so squash and stretch come from trading
        // width for height between frames. cx stays at 16.
        List<string> DrawSlime(int rx, int ry, int cy, bool blink, bool happy, bool sparkle, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            const int cx = 16;

            // The darker base and the highlight drawn next are sized from rx and ry with Math.Max
            // minimums, so they stay visible on thin frames. For rx 10 and ry 8, the shade is
            // centered 4 rows down with radii 9 and 4, and the highlight has radii 5 and 2.
            c.FillEllipse(cx, cy, rx, ry, 'S');
            // 底部略压扁
            c.FillEllipse(cx, cy + Math.Max(2, ry / 2), Math.Max(4, rx - 1), Math.Max(2, ry / 2), 'D');
            // 高光
            c.FillEllipse(cx - 3, cy - Math.Max(2, ry / 2), Math.Max(3, rx / 2), Math.Max(2, ry / 3), 'L');

            // 底部小气泡凸起
            if (ry <= 10 && !sleepPose)
            {
                // Frames with ry of 10 or less get a flat strip at the base. For rx 10, ry 8 and
                // cy 19 it covers columns 8–24 and rows 25–26. The taller drag frames with ry 11
                // or 12 skip it.
                c.FillRect(cx - rx + 2, cy + ry - 2, (rx - 2) * 2 + 1, 2, 'D');
            }

            // The body, shade, highlight and base strip are outlined together, and the eyes and
            // effects come after.
            c.AddOutline('O');

            // 眼睛
            c.FillRect(cx - 5, cy - Math.Max(2, ry / 2), 2, 2, 'W');

            // Sleep returns after its own closed eyes, blush, bubble and Zzz, so the shared blush
            // and sparkles below are not drawn for it.
            if (sleepPose)
            {
                // 闭眼 Zzz
                c.DrawLine(cx - 5, cy, cx - 3, cy, 'K');
                // The closed eyes are three-pixel lines on the center row cy.
                c.DrawLine(cx + 3, cy, cx + 5, cy, 'K');
                c.FillRect(cx - 6, cy + 1, 2, 1, 'P');
                c.FillRect(cx + 4, cy + 1, 2, 1, 'P');
                c.FillEllipse(cx + 6, cy - 2, 2, 2, 'L'); // 吐泡泡
                c.Set(cx + 5, cy - 3, 'W');
                // The Zzz sits at a fixed row 6 and does not move with cy.
                c.DrawZzz(cx + 6, 6, 'B');
                return c.ToRows();
            }
            else if (happy)
            {
                // ^_^
                c.Set(cx - 5, cy, 'K'); c.Set(cx - 4, cy - 1, 'K'); c.Set(cx - 3, cy, 'K');
                // Happy eyes are carets with the middle pixel one row up, and a 2×2 open mouth
                // sits under them.
                c.Set(cx + 3, cy, 'K'); c.Set(cx + 4, cy - 1, 'K'); c.Set(cx + 5, cy, 'K');
                // 嘴
                c.FillRect(cx - 1, cy + 1, 2, 2, 'P');
            }
            else if (blink)
            {
                c.DrawLine(cx - 5, cy, cx - 3, cy, 'K');
                c.DrawLine(cx + 3, cy, cx + 5, cy, 'K');
            }
            else
            {
                // Open eyes are tall 2×3 bars with a white top pixel.
                c.FillRect(cx - 5, cy - 1, 2, 3, 'K');
                c.FillRect(cx + 3, cy - 1, 2, 3, 'K');
                c.Set(cx - 5, cy - 1, 'W');
                c.Set(cx + 3, cy - 1, 'W');
            }

            // 腮红
            c.FillRect(cx - 7, cy + 2, 2, 1, 'P');
            // The blush is drawn for every mode except sleep, which has returned by now.
            c.FillRect(cx + 5, cy + 2, 2, 1, 'P');

            // 闪光星
            if (sparkle)
            {
                // The two sparkles bob two rows in opposite phase.
                c.DrawSparkle(4, 7 + (phase % 2) * 2, 'Y');
                c.DrawSparkle(27, 6 + ((phase + 1) % 2) * 2, 'L');
            }

            return c.ToRows();
        }

        // idle：Q弹循环（宽↔扁+眨眼）
        var idle = new List<List<string>>
        {
            DrawSlime(10, 8, 19, false, false, false, false, 0),
            DrawSlime(11, 7, 20, false, false, false, false, 1),
            DrawSlime(10, 8, 19, false, false, false, false, 2),
            DrawSlime(9,  9, 18, true,  false, false, false, 3),
            DrawSlime(10, 8, 19, false, false, false, false, 4),
            DrawSlime(11, 7, 20, false, false, false, false, 5),
        };

        // react：跳起笑（圆、上移、闪光）
        var react = new List<List<string>>
        {
            DrawSlime(12, 6,  21, false, true, true, false, 0),
            DrawSlime(8,  10, 15, false, true, true, false, 1),
            DrawSlime(9,  9,  12, false, true, true, false, 2),
            DrawSlime(9,  9,  15, false, true, true, false, 3),
            DrawSlime(12, 6,  21, false, true, true, false, 4),
            DrawSlime(10, 8,  19, false, true, true, false, 5),
        };

        // drag：水滴变薄
        var drag = new List<List<string>>
        {
            DrawSlime(8, 11, 16, false, false, false, false, 0),
            DrawSlime(7, 12, 16, false, false, false, false, 1),
            DrawSlime(8, 11, 16, false, true,  false, false, 2),
            DrawSlime(9, 10, 16, false, false, false, false, 3),
        };

        // The sleep frame uses the widest, flattest body, with rx 12 and ry 6, and sits lowest, at
        // cy 22.
        var sleep = new List<List<string>> { DrawSlime(12, 6, 22, true, false, false, true, 0) };

        // This pet uses a default rate of 8, a bounce of 1.0, and idle, react and drag rates of
        // 7.5, 10.5 and 10.
        return CreateBuiltInPixelPet("happy-slime", "元气史莱姆", "Happy Slime",
            "32×32 高清果冻史莱姆：待机 Q 弹呼吸、交互高跳星屑、拖拽水滴拉长、闲置摊平吐泡",
            palette, 8, 1.0, idle, react, drag, sleep, 7.5, 10.5, 10);
    }

    // ═══════════════════════════ 像素马里奥 32×32 ═══════════════════════════

    private static GripPetDefinition CreateMarioPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#231915",
            ["R"] = "#E52521",
            ["L"] = "#FF6B63",
            ["B"] = "#1D4ED8",
            ["D"] = "#1E3A8A",
            ["S"] = "#FFB88C",
            ["H"] = "#5C3317",
            ["K"] = "#18181B",
            ["W"] = "#FFFFFF",
            ["Y"] = "#FFD426",
            ["C"] = "#38BDF8",
            ["Z"] = "#94A3B8"
        };

        // jumpCoin is checked before dragFly for the arms and the effects. Either flag makes the
        // legs kick.
        List<string> DrawMario(int dy, bool blink, bool jumpCoin, bool dragFly, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            int cy = 16 + dy;

            // The sleep pose is a fixed layout at absolute coordinates and returns before the
            // standing figure.
            if (sleepPose)
            {
                // 侧躺打盹
                c.FillEllipse(16, 15, 8, 5, 'R');
                c.FillRect(9, 16, 15, 2, 'R');
                // A white 4×3 patch on the cap holds a two-pixel emblem.
                c.FillRect(14, 12, 4, 3, 'W');
                c.Set(15, 13, 'R'); c.Set(16, 13, 'R');
                c.FillEllipse(16, 20, 6, 4, 'S');
                c.FillRect(10, 18, 2, 3, 'H');
                c.FillRect(20, 18, 2, 3, 'H');
                c.FillEllipse(16, 25, 7, 4, 'B');
                c.FillRect(10, 24, 3, 2, 'R');
                c.FillRect(19, 24, 3, 2, 'R');
                c.FillEllipse(11, 28, 3, 2, 'H');
                c.FillEllipse(21, 28, 3, 2, 'H');
                // The sleeping figure is outlined before its closed eyes, mustache, buttons and Z
                // glyphs.
                c.AddOutline('O');
                c.DrawLine(12, 19, 14, 19, 'K');
                c.DrawLine(18, 19, 20, 19, 'K');
                c.FillRect(13, 21, 6, 2, 'H');
                c.Set(13, 25, 'Y'); c.Set(19, 25, 'Y');
                c.DrawZzz(23, 5, 'Z');
                c.DrawSmallZ(20, 9, 'Z');
                return c.ToRows();
            }

            // 帽子
            c.FillEllipse(16, cy - 8, 8, 4, 'R');
            // The cap brim spans columns 8–24, wider than the cap's rounded top.
            c.FillRect(8, cy - 7, 17, 3, 'R');
            c.FillEllipse(14, cy - 10, 4, 1, 'L');
            c.FillRect(14, cy - 10, 4, 3, 'W');
            // Two red pixels inside the white patch form the emblem.
            c.Set(15, cy - 9, 'R'); c.Set(16, cy - 9, 'R');

            // 脸
            c.FillEllipse(16, cy - 2, 7, 5, 'S');
            // Sideburn bars on both sides of the face.
            c.FillRect(9, cy - 4, 2, 4, 'H');
            c.FillRect(21, cy - 4, 2, 4, 'H');

            // 手臂
            if (jumpCoin)
            {
                // In the coin jump the right arm is raised over the head with a glove at its top,
                // and the left arm reaches out low.
                c.FillRect(21, cy - 6, 3, 7, 'R');
                c.FillEllipse(23, cy - 8, 2, 2, 'W');
                // 另一手抬起
                c.FillRect(7, cy + 4, 4, 3, 'R');
                c.FillEllipse(7, cy + 6, 2, 2, 'W');
            }
            else if (dragFly)
            {
                // When flying, both arms stretch out to the sides and bob one row in opposite
                // directions, flipping each phase.
                int wig = (phase % 2 == 0) ? -1 : 1;
                c.FillRect(6, cy + 2 + wig, 5, 3, 'R');
                c.FillEllipse(5, cy + 3 + wig, 2, 2, 'W');
                c.FillRect(21, cy + 2 - wig, 5, 3, 'R');
                c.FillEllipse(27, cy + 3 - wig, 2, 2, 'W');
            }
            else
            {
                // In the idle pose the arms hang down. On odd phases the left drops one row and
                // the right rises one.
                int armDy = (phase % 2 == 0) ? 0 : 1;
                c.FillRect(8, cy + 3 + armDy, 3, 5, 'R');
                c.FillEllipse(8, cy + 8 + armDy, 2, 2, 'W');
                c.FillRect(21, cy + 3 - armDy, 3, 5, 'R');
                c.FillEllipse(24, cy + 8 - armDy, 2, 2, 'W');
            }

            // 衣服
            c.FillRect(11, cy + 2, 10, 8, 'B');
            // The overalls, painted after the arms, cover any arm pixels in columns 11–20. The
            // darker lower band and the two shoulder patches are painted over them.
            c.FillRect(11, cy + 7, 10, 3, 'D');
            c.FillRect(11, cy + 2, 3, 3, 'R');
            c.FillRect(18, cy + 2, 3, 3, 'R');

            // 腿
            if (jumpCoin || dragFly)
            {
                // The legs and shoes kick one row in opposite directions, and the direction flips
                // each phase.
                int wig = (phase % 2 == 0) ? -1 : 1;
                c.FillRect(11, cy + 9 + wig, 4, 3, 'B');
                c.FillRect(17, cy + 9 - wig, 4, 3, 'B');
                c.FillEllipse(11, cy + 12 + wig, 3, 2, 'H');
                c.FillEllipse(20, cy + 12 - wig, 3, 2, 'H');
            }
            else
            {
                c.FillRect(11, cy + 9, 4, 3, 'B');
                c.FillRect(17, cy + 9, 4, 3, 'B');
                // The standing shoes sit at x 12 and 20, while the kicking shoes use 11 and 20.
                c.FillEllipse(12, cy + 12, 3, 2, 'H');
                c.FillEllipse(20, cy + 12, 3, 2, 'H');
            }

            // The figure is outlined here. The buttons, eyes, mustache, coin and streaks are drawn
            // afterwards without a border.
            c.AddOutline('O');

            // 背带扣
            c.FillRect(13, cy + 5, 2, 2, 'Y');
            c.FillRect(17, cy + 5, 2, 2, 'Y');

            // 眼睛
            if (blink)
            {
                c.DrawLine(12, cy - 3, 14, cy - 3, 'K');
                c.DrawLine(18, cy - 3, 20, cy - 3, 'K');
            }
            else
            {
                // Open eyes are 2×3 bars with a white top pixel.
                c.FillRect(12, cy - 4, 2, 3, 'K');
                c.FillRect(18, cy - 4, 2, 3, 'K');
                c.Set(12, cy - 4, 'W');
                c.Set(18, cy - 4, 'W');
            }

            // 鼻子 + 胡子
            c.FillRect(15, cy - 2, 2, 2, 'S');
            // An 8-pixel mustache sits under the nose, with one extra pixel at each end a row
            // lower.
            c.FillRect(12, cy, 8, 2, 'H');
            c.Set(11, cy + 1, 'H'); c.Set(20, cy + 1, 'H');

            // 交互：顶出金币
            if (jumpCoin)
            {
                // The coin rises one row on odd phases, from row 4 to row 3, and sits above the
                // raised glove.
                int coinY = 4 - (phase % 2);
                c.FillEllipse(24, coinY, 2, 3, 'Y');
                c.DrawLine(24, coinY - 1, 24, coinY + 1, 'W'); // 金币高光
                // One sparkle on the left bobs two rows by phase.
                c.DrawSparkle(5, 6 + (phase % 2) * 2, 'Y');
            }
            else if (dragFly)
            {
                // 拖拽：速度线
                c.DrawLine(1, cy - 3 + (phase % 2), 4, cy - 3 + (phase % 2), 'C'); // 蓝色速度轨迹
                // The lower streak moves the other way from the upper one each phase.
                c.DrawLine(1, cy + 8 - (phase % 2), 4, cy + 8 - (phase % 2), 'Y');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawMario(0, false, false, false, false, 0),
            DrawMario(0, false, false, false, false, 1),
            DrawMario(-1, false, false, false, false, 2),
            DrawMario(0, true, false, false, false, 3),
            DrawMario(0, false, false, false, false, 4),
            DrawMario(1, false, false, false, false, 5),
        };

        // The first react frame is a crouch with no coin, and the coin jump follows in the next
        // five.
        var react = new List<List<string>>
        {
            DrawMario(1, false, false, false, false, 0),
            DrawMario(-2, false, true, false, false, 1),
            DrawMario(-3, false, true, false, false, 2),
            DrawMario(-3, false, true, false, false, 3),
            DrawMario(-1, false, true, false, false, 4),
            DrawMario(0, false, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawMario(-1, false, false, true, false, 0),
            DrawMario(-2, false, false, true, false, 1),
            DrawMario(-1, false, false, true, false, 2),
            DrawMario(-2, true, false, true, false, 3),
        };

        var sleep = new List<List<string>> { DrawMario(0, true, false, false, true, 0) };

        // This pet uses a default rate of 8, a bounce of 1.2, and idle, react and drag rates of
        // 7.5, 10.5 and 10.
        return CreateBuiltInPixelPet("pixel-mario", "马里奥", "Mario",
            "32×32 高清像素马里奥：待机轻晃眨眼、交互挥拳顶金币跳跃、拖拽展臂飞行、闲置拉帽打盹",
            palette, 8, 1.2, idle, react, drag, sleep, 7.5, 10.5, 10);
    }

    // ═══════════════════════════ 像素路易吉 32×32 ═══════════════════════════

    private static GripPetDefinition CreateLuigiPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#1B2118",
            ["G"] = "#00A84B",
            ["L"] = "#4ADE80",
            ["B"] = "#1E3A8A",
            ["D"] = "#172554",
            ["S"] = "#FFBF94",
            ["H"] = "#4A2811",
            ["K"] = "#18181B",
            ["W"] = "#FFFFFF",
            ["Y"] = "#FACC15",
            ["C"] = "#38BDF8",
            ["Z"] = "#94A3B8"
        };

        // dragScared and flutterJump share the raised-arm and kicking-leg poses. They differ only
        // in the effect drawn at the end.
        List<string> DrawLuigi(int dy, bool blink, bool flutterJump, bool dragScared, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            int cy = 16 + dy;

            if (sleepPose)
            {
                // The sleep pose is a fixed layout at absolute coordinates and returns before the
                // standing figure.
                c.FillEllipse(16, 14, 7, 5, 'G');
                c.FillRect(10, 15, 13, 2, 'G');
                c.FillRect(14, 11, 4, 3, 'W');
                // Three green pixels inside the white cap patch form the emblem.
                c.Set(15, 12, 'G'); c.Set(15, 13, 'G'); c.Set(16, 13, 'G');
                c.FillEllipse(16, 19, 6, 4, 'S');
                c.FillEllipse(16, 25, 6, 4, 'B');
                c.FillRect(11, 24, 2, 2, 'G');
                c.FillRect(19, 24, 2, 2, 'G');
                c.FillEllipse(12, 28, 3, 2, 'H');
                c.FillEllipse(20, 28, 3, 2, 'H');
                c.AddOutline('O');
                c.DrawLine(12, 19, 14, 19, 'K');
                c.DrawLine(18, 19, 20, 19, 'K');
                c.FillRect(13, 21, 6, 1, 'H');
                c.Set(13, 25, 'Y'); c.Set(19, 25, 'Y');
                c.DrawZzz(23, 5, 'Z');
                c.DrawSmallZ(20, 9, 'Z');
                return c.ToRows();
            }

            // 帽子
            c.FillEllipse(16, cy - 9, 7, 4, 'G');
            // The cap brim spans columns 9–23.
            c.FillRect(9, cy - 8, 15, 3, 'G');
            c.FillEllipse(14, cy - 11, 3, 1, 'L');
            c.FillRect(14, cy - 11, 4, 3, 'W');
            c.Set(15, cy - 10, 'G'); c.Set(15, cy - 9, 'G'); c.Set(16, cy - 9, 'G');

            // 脸
            c.FillEllipse(16, cy - 2, 6, 5, 'S');
            c.FillRect(10, cy - 5, 2, 4, 'H');
            c.FillRect(20, cy - 5, 2, 4, 'H');

            // 双臂挥动
            if (dragScared || flutterJump)
            {
                // The raised arms flap one row in opposite directions, flipping each phase.
                int wig = (phase % 2 == 0) ? -1 : 1;
                c.FillRect(7, cy - 2 + wig, 4, 5, 'G');
                c.FillEllipse(7, cy - 3 + wig, 2, 2, 'W');
                c.FillRect(21, cy - 2 - wig, 4, 5, 'G');
                c.FillEllipse(25, cy - 3 - wig, 2, 2, 'W');
            }
            else
            {
                // In the idle pose the arms hang down and shift one row in opposite directions on
                // odd phases.
                int armDy = (phase % 2 == 0) ? 0 : 1;
                c.FillRect(9, cy + 3 + armDy, 2, 6, 'G');
                c.FillEllipse(9, cy + 9 + armDy, 2, 2, 'W');
                c.FillRect(21, cy + 3 - armDy, 2, 6, 'G');
                c.FillEllipse(23, cy + 9 - armDy, 2, 2, 'W');
            }

            // 背带裤
            c.FillRect(11, cy + 2, 10, 8, 'B');
            // The dark lower band and the two shoulder patches are painted over the overalls.
            c.FillRect(11, cy + 7, 10, 3, 'D');
            c.FillRect(11, cy + 2, 3, 3, 'G');
            c.FillRect(18, cy + 2, 3, 3, 'G');

            // 腿
            if (flutterJump || dragScared)
            {
                // wig is ±2, but only its sign is used, so legs and shoes move one row. Even
                // phases lift the left leg and odd phases the right.
                int wig = (phase % 2 == 0) ? -2 : 2;
                c.FillRect(11, cy + 9 + (wig > 0 ? 1 : -1), 3, 3, 'B');
                c.FillRect(18, cy + 9 - (wig > 0 ? 1 : -1), 3, 3, 'B');
                c.FillEllipse(11, cy + 12 + (wig > 0 ? 1 : -1), 3, 2, 'H');
                c.FillEllipse(20, cy + 12 - (wig > 0 ? 1 : -1), 3, 2, 'H');
            }
            else
            {
                // The standing legs are three columns wide, at x 12 and x 17.
                c.FillRect(12, cy + 9, 3, 3, 'B');
                c.FillRect(17, cy + 9, 3, 3, 'B');
                c.FillEllipse(12, cy + 12, 3, 2, 'H');
                c.FillEllipse(20, cy + 12, 3, 2, 'H');
            }

            // The figure is outlined here. The buttons, eyes, mustache and effects are drawn after
            // it without a border.
            c.AddOutline('O');

            // 背带扣
            c.FillRect(13, cy + 5, 2, 2, 'Y');
            c.FillRect(17, cy + 5, 2, 2, 'Y');

            // 眼睛
            if (blink)
            {
                // Closed eyes are two-pixel lines on the row of the bottom of the open eyes.
                c.DrawLine(13, cy - 3, 14, cy - 3, 'K');
                c.DrawLine(18, cy - 3, 19, cy - 3, 'K');
            }
            else
            {
                // Open eyes are 2×3 bars on rows cy−5 to cy−3 with a white top pixel.
                c.FillRect(13, cy - 5, 2, 3, 'K');
                c.FillRect(17, cy - 5, 2, 3, 'K');
                c.Set(13, cy - 5, 'W');
                c.Set(17, cy - 5, 'W');
            }

            // 嘴 + 胡子
            c.FillRect(13, cy, 6, 1, 'H');
            // The mustache is a 6-pixel line with one pixel at each end a row higher.
            c.Set(12, cy - 1, 'H'); c.Set(19, cy - 1, 'H');

            // 交互：扑腾高跳星光
            if (flutterJump)
            {
                // The two sparkles bob two rows in opposite phase.
                c.DrawSparkle(4, 5 + (phase % 2) * 2, 'L');
                c.DrawSparkle(27, 6 + ((phase + 1) % 2) * 2, 'Y');
            }
            else if (dragScared)
            {
                // 拖拽：慌张感叹号
                c.FillRect(24, cy - 7 + (phase % 2), 2, 3, 'C');
                // The exclamation mark is a 2×3 bar whose top-left pixel is white. It bobs one row
                // by phase.
                c.Set(24, cy - 7 + (phase % 2), 'W');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawLuigi(0, false, false, false, false, 0),
            DrawLuigi(0, false, false, false, false, 1),
            DrawLuigi(-1, false, false, false, false, 2),
            DrawLuigi(0, true, false, false, false, 3),
            DrawLuigi(0, false, false, false, false, 4),
            DrawLuigi(1, false, false, false, false, 5),
        };

        // The first react frame is a crouch without the flutter pose, and the flutter follows in
        // the next five.
        var react = new List<List<string>>
        {
            DrawLuigi(1, false, false, false, false, 0),
            DrawLuigi(-2, false, true, false, false, 1),
            DrawLuigi(-3, false, true, false, false, 2),
            DrawLuigi(-3, false, true, false, false, 3),
            DrawLuigi(-2, false, true, false, false, 4),
            DrawLuigi(0, false, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawLuigi(-1, false, false, true, false, 0),
            DrawLuigi(-2, false, false, true, false, 1),
            DrawLuigi(-1, false, false, true, false, 2),
            DrawLuigi(-2, true, false, true, false, 3),
        };

        var sleep = new List<List<string>> { DrawLuigi(0, true, false, false, true, 0) };

        // This pet uses a default rate of 8, a bounce of 1.2, and idle, react and drag rates of
        // 7.5, 11 and 11.
        return CreateBuiltInPixelPet("pixel-luigi", "路易吉", "Luigi",
            "32×32 高清像素路易吉：待机轻摆眨眼、交互经典双腿扑腾高跳、拖拽慌张挥手、闲置静坐打盹",
            palette, 8, 1.2, idle, react, drag, sleep, 7.5, 11, 11);
    }

    // ═══════════════════════════ 钢铁侠 32×32 ═══════════════════════════

    private static GripPetDefinition CreateIronManPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#1F1215",
            ["R"] = "#C81D25",
            ["D"] = "#7F1D1D",
            ["L"] = "#FF6B6B",
            ["G"] = "#FACC15",
            ["A"] = "#CA8A04",
            ["C"] = "#22D3EE",
            ["W"] = "#FFFFFF",
            ["F"] = "#FB923C",
            ["Z"] = "#94A3B8"
        };

        // The armor body is drawn the same way in every mode. sleepPose only changes the core
        // color and the face after the outline.
        List<string> DrawIronMan(int dy, bool eyesBright, bool repulsorBlast, bool rocketFly, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            // This figure is centered one row higher than most pets, at 15 plus dy.
            int cy = 15 + dy;

            // 面甲和红色头盔
            c.FillEllipse(16, cy - 5, 8, 7, 'R');
            c.FillRect(9, cy - 9, 14, 2, 'L'); // 头盔顶层高光
            c.FillRect(11, cy - 8, 10, 9, 'G'); // 金色面甲
            c.FillRect(14, cy - 10, 4, 3, 'R'); // 中央红线
            c.FillRect(12, cy - 1, 8, 2, 'A'); // 面甲下沿

            // 肩甲
            c.FillEllipse(8, cy + 4, 3, 3, 'R');
            // Round shoulder pieces on both sides of the chest.
            c.FillEllipse(24, cy + 4, 3, 3, 'R');

            // 胸甲和反应堆
            c.FillRect(10, cy + 2, 12, 9, 'R');
            c.FillRect(10, cy + 8, 12, 3, 'D');
            c.FillRect(12, cy + 9, 8, 1, 'G'); // 腰带
            
            // 手掌推进器
            if (repulsorBlast)
            {
                // During a blast the arms stretch outward with round palm pieces at x 4 and x 28.
                c.FillRect(5, cy + 3, 5, 3, 'G');
                c.FillRect(22, cy + 3, 5, 3, 'G');
                c.FillEllipse(4, cy + 4, 2, 2, 'R');
                c.FillEllipse(28, cy + 4, 2, 2, 'R');
            }
            else
            {
                // Resting arms hang down with red gloves on their lower two rows.
                c.FillRect(7, cy + 5, 3, 5, 'G');
                c.FillRect(22, cy + 5, 3, 5, 'G');
                c.FillRect(7, cy + 8, 3, 2, 'R');
                c.FillRect(22, cy + 8, 3, 2, 'R');
            }

            // 腿部
            c.FillRect(11, cy + 10, 4, 4, 'G');
            // The legs are two 4×4 blocks with red boots on their lower two rows.
            c.FillRect(17, cy + 10, 4, 4, 'G');
            c.FillRect(11, cy + 12, 4, 2, 'R');
            c.FillRect(17, cy + 12, 4, 2, 'R');

            // All the armor is outlined here, including for sleep, which shares the whole body and
            // differs only after this point.
            c.AddOutline('O');

            // 反应堆发光
            c.FillRect(14, cy + 4, 4, 3, sleepPose ? 'A' : 'C');
            // The white core glint is added only when awake.
            if (!sleepPose)
            {
                c.Set(15, cy + 5, 'W');
                c.Set(16, cy + 5, 'W');
            }

            // Sleep closes the eyes, adds the Zzz and returns before the eye slits, blasts and
            // flames.
            if (sleepPose)
            {
                c.DrawLine(12, cy - 4, 14, cy - 4, 'O');
                c.DrawLine(18, cy - 4, 20, cy - 4, 'O');
                c.DrawZzz(23, 3, 'Z');
                return c.ToRows();
            }

            // 眼睛
            char eyeCh = eyesBright ? 'W' : 'C';
            // Each eye slit is a 4×2 base with its two middle top pixels redrawn in eyeCh. When
            // eyeCh is the base color the slit looks uniform, and when it is white it shows a
            // bright center.
            c.FillRect(11, cy - 5, 4, 2, 'C');
            c.FillRect(17, cy - 5, 4, 2, 'C');
            c.DrawLine(12, cy - 5, 13, cy - 5, eyeCh);
            c.DrawLine(18, cy - 5, 19, cy - 5, eyeCh);

            // 交互：掌心冲击波
            if (repulsorBlast)
            {
                // The blast radius is 2 on even phases and 3 on odd ones. The blasts are centered
                // at x 2 and x 29, so part of each falls off the canvas and is clipped.
                int radius = (phase % 2 == 0) ? 2 : 3;
                c.FillEllipse(2, cy + 4, radius, radius, 'C');
                c.Set(2, cy + 4, 'W');
                c.FillEllipse(29, cy + 4, radius, radius, 'C');
                c.Set(29, cy + 4, 'W');

                // 周围的充能星
                c.DrawSparkle(5, 5 + (phase % 2) * 2, 'G');
                // The charging sparkles bob two rows in opposite phase.
                c.DrawSparkle(26, 4 + ((phase + 1) % 2) * 2, 'C');
            }
            // This check is separate from the repulsorBlast branch above. No frame in the lists
            // below sets both flags.
            if (rocketFly)
            {
                // 双脚喷射尾火
                int flame = 4 + (phase % 2) * 2;
                // flame is 4 on even phases and 6 on odd ones. With cy 12, the tip would fall on
                // row 32, and FillTriangle cuts it off at row 31.
                c.FillTriangle(11, cy + 14, 15, cy + 14, 13, cy + 14 + flame, 'F');
                c.FillTriangle(17, cy + 14, 21, cy + 14, 19, cy + 14 + flame, 'F');
                // A white three-pixel core runs down the top of each flame.
                c.DrawLine(13, cy + 14, 13, cy + 16, 'W');
                c.DrawLine(19, cy + 14, 19, cy + 16, 'W');
            }
            else if (phase % 2 == 0 && !repulsorBlast)
            {
                // 待机状态：脚底安静的能量光
                c.Set(13, cy + 15, 'C');
                // The boot lights show only on even phases, so they blink across the idle cycle.
                // Blasting frames skip them.
                c.Set(19, cy + 15, 'C');
            }
            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawIronMan(0, true, false, false, false, 0),
            DrawIronMan(-1, true, false, false, false, 1),
            DrawIronMan(-1, false, false, false, false, 2),
            DrawIronMan(0, true, false, false, false, 3),
            DrawIronMan(1, true, false, false, false, 4),
            DrawIronMan(0, false, false, false, false, 5),
        };

        var react = new List<List<string>>
        {
            DrawIronMan(0, true, true, false, false, 0),
            DrawIronMan(-2, true, true, false, false, 1),
            DrawIronMan(-3, true, true, false, false, 2),
            DrawIronMan(-2, true, true, false, false, 3),
            DrawIronMan(-1, true, true, false, false, 4),
            DrawIronMan(0, true, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawIronMan(-2, true, false, true, false, 0),
            DrawIronMan(-3, true, false, true, false, 1),
            DrawIronMan(-2, false, false, true, false, 2),
            DrawIronMan(-3, true, false, true, false, 3),
        };

        // The sleep frame is one row lower, with dimmed eyes.
        var sleep = new List<List<string>> { DrawIronMan(1, false, false, false, true, 0) };

        // This pet uses a default rate of 8.5, a bounce of 1.3, and idle, react and drag rates of
        // 8.0, 11 and 12.
        return CreateBuiltInPixelPet("iron-hero", "钢铁侠", "Iron Hero",
            "32×32 高清像素钢铁侠：待机反应堆脉冲悬浮、交互掌心冲击波充能、拖拽双脚喷射飞行、闲置低功耗待机",
            palette, 8.5, 1.3, idle, react, drag, sleep, 8.0, 11, 12);
    }

    // ═══════════════════════════ 塞尔达公主 32×32 ═══════════════════════════

    private static GripPetDefinition CreateZeldaPet()
    {
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#342246",
            ["H"] = "#F7D05A",
            ["L"] = "#FFF2B2",
            ["D"] = "#C99728",
            ["S"] = "#FFD8BE",
            ["P"] = "#8B5CF6",
            ["V"] = "#6D28D9",
            ["W"] = "#FFFFFF",
            ["C"] = "#0EA5E9",
            ["R"] = "#FB7185",
            ["Y"] = "#FDE047",
            ["Z"] = "#94A3B8"
        };

        // hairSway moves both long side locks together. triforceCast is checked before magicFloat,
        // and sleepPose returns after the outline.
        List<string> DrawZelda(int dy, int hairSway, bool blink, bool triforceCast, bool magicFloat, bool sleepPose, int phase)
        {
            var c = new PixelCanvas32();
            int cy = 16 + dy;

            // 披肩金发 (长发在两侧的摆动)
            c.FillEllipse(16, cy - 3, 9, 8, 'H');
            // The side locks are 4×12 strips whose x moves by hairSway, so the hair swings as a
            // unit.
            c.FillRect(8 + hairSway, cy - 2, 4, 12, 'H');
            c.FillRect(20 + hairSway, cy - 2, 4, 12, 'H');
            // 发梢
            c.FillRect(9 + hairSway, cy + 6, 2, 4, 'D');
            // Darker ends on the lower four rows of each lock move with hairSway too.
            c.FillRect(21 + hairSway, cy + 6, 2, 4, 'D');

            // 头顶发丝高光
            c.FillEllipse(14, cy - 8, 4, 2, 'L');

            // 尖耳朵
            c.DrawLine(6, cy - 2, 8, cy - 1, 'S');
            // Pointed ears are short diagonal lines that reach outside the hair.
            c.DrawLine(25, cy - 2, 23, cy - 1, 'S');

            // 紫色大圆领礼服
            c.FillTriangle(16, cy + 2, 7, cy + 13, 25, cy + 13, 'P');
            // A smaller white triangle inside the purple dress forms its front panel.
            c.FillTriangle(16, cy + 4, 11, cy + 13, 21, cy + 13, 'W');
            c.FillRect(10, cy + 12, 12, 2, 'V'); // 裙摆
            c.FillRect(12, cy + 4, 8, 2, 'D'); // 腰带
            c.Set(15, cy + 4, 'Y'); c.Set(16, cy + 4, 'Y'); // 腰带扣

            // 手臂 (施法时上抬)
            if (triforceCast)
            {
                c.FillRect(7, cy + 1, 4, 3, 'P'); // 抬起手臂
                c.FillRect(21, cy + 1, 4, 3, 'P');
                c.FillRect(6, cy, 2, 2, 'S'); // 手掌
                c.FillRect(24, cy, 2, 2, 'S');
            }
            else
            {
                // Resting arms hang down beside the waist.
                c.FillRect(9, cy + 4, 3, 4, 'P');
                c.FillRect(20, cy + 4, 3, 4, 'P');
            }

            // 脸与金发
            c.FillEllipse(16, cy - 2, 6, 5, 'S');
            // The face is painted after the hair and dress so it covers the middle of the hair.
            // The bangs are then drawn over the edges of the face.
            c.DrawLine(10, cy - 6, 13, cy - 4, 'H'); // 刘海
            c.DrawLine(22, cy - 6, 19, cy - 4, 'H');
            c.DrawLine(11, cy - 8, 21, cy - 8, 'D'); // 皇冠金带
            c.FillTriangle(14, cy - 8, 18, cy - 8, 16, cy - 12, 'Y'); // 皇冠主峰尖尖
            c.Set(16, cy - 9, 'C'); // 皇冠宝石

            // 胭脂红晕
            c.Set(11, cy, 'R');
            // One blush pixel on each cheek.
            c.Set(21, cy, 'R');

            // 描边
            c.AddOutline('O');

            // Everything above, crown and dress included, is outlined together. The sleeping face
            // is drawn after the border and the function returns before the eyes and effects.
            if (sleepPose)
            {
                // 闭眼微笑
                c.DrawLine(12, cy - 2, 14, cy - 2, 'O');
                c.DrawLine(18, cy - 2, 20, cy - 2, 'O');
                c.DrawZzz(23, 4, 'Z');
                c.DrawSmallZ(20, 8, 'Y');
                return c.ToRows();
            }

            // 眼睛眨眼与蓝色眼眸
            if (blink)
            {
                // The blink uses the same closed-eye lines as sleep.
                c.DrawLine(12, cy - 2, 14, cy - 2, 'O');
                c.DrawLine(18, cy - 2, 20, cy - 2, 'O');
            }
            else
            {
                // Open eyes are 2×3 bars with a white top pixel.
                c.FillRect(12, cy - 3, 2, 3, 'C');
                c.FillRect(18, cy - 3, 2, 3, 'C');
                c.Set(12, cy - 3, 'W');
                c.Set(18, cy - 3, 'W');
            }

            if (triforceCast)
            {
                // 金色三角圣光
                int sparkY = 3 + (phase % 2);
                // 等边金色三角
                c.Set(26, sparkY, 'Y');
                // The small gold triangle has its top at (26, sparkY), two pixels below on either
                // side, and a five-pixel base from x 24 to 28. sparkY is 3 or 4 depending on
                // phase.
                c.Set(25, sparkY + 1, 'Y');
                c.Set(27, sparkY + 1, 'Y');
                c.DrawLine(24, sparkY + 2, 28, sparkY + 2, 'Y');
                // 中心高光
                c.Set(26, sparkY + 1, 'L');
                // The side sparkles bob two rows in opposite phase.
                c.DrawSparkle(4, 6 + (phase % 2) * 2, 'Y');
                c.DrawSparkle(27, 13 + ((phase + 1) % 2) * 2, 'L');
            }
            else if (magicFloat)
            {
                // 脚下魔法星辉
                c.DrawSparkle(8 + (phase % 2) * 3, cy + 13, 'Y');
                // The sparkles at the feet follow cy. On odd phases the left moves from x 8 to 11
                // and the right from 23 to 20, so they draw toward each other.
                c.DrawSparkle(23 - (phase % 2) * 3, cy + 13, 'C');
                c.DrawSparkle(4, cy - 3 + (phase % 2) * 2, 'L');
            }

            return c.ToRows();
        }

        var idle = new List<List<string>>
        {
            DrawZelda(0, 0, false, false, false, false, 0),
            DrawZelda(0, 1, false, false, false, false, 1),
            DrawZelda(-1, 1, false, false, false, false, 2),
            DrawZelda(0, 0, true, false, false, false, 3),
            DrawZelda(0, -1, false, false, false, false, 4),
            DrawZelda(1, 0, false, false, false, false, 5),
        };

        var react = new List<List<string>>
        {
            DrawZelda(0, 0, false, true, false, false, 0),
            DrawZelda(-1, 1, false, true, false, false, 1),
            DrawZelda(-2, 0, false, true, false, false, 2),
            DrawZelda(-2, -1, false, true, false, false, 3),
            DrawZelda(-1, 0, false, true, false, false, 4),
            DrawZelda(0, 0, false, true, false, false, 5),
        };

        var drag = new List<List<string>>
        {
            DrawZelda(-1, 1, false, false, true, false, 0),
            DrawZelda(-2, 1, false, false, true, false, 1),
            DrawZelda(-1, -1, false, false, true, false, 2),
            DrawZelda(-2, 0, true, false, true, false, 3),
        };

        var sleep = new List<List<string>> { DrawZelda(1, 0, true, false, false, true, 0) };

        // This pet uses a default rate of 7.5, a bounce of 1.1, and idle, react and drag rates of
        // 7.0, 9.5 and 9.5.
        return CreateBuiltInPixelPet("princess-zelda", "塞尔达公主", "Princess Zelda",
            "32×32 高清像素塞尔达公主：待机金发轻摇眨眼、交互释放金色三角圣光、拖拽魔法星辉悬浮、闲置静谧休眠",
            palette, 7.5, 1.1, idle, react, drag, sleep, 7.0, 9.5, 9.5);
    }
    // ═══════════════════════════ 功德木鱼 32×32 ═══════════════════════════
    private static GripPetDefinition CreateWoodenFishPet()
    {
        // This palette is used exactly as written. The pet does not pass through
        // CreateBuiltInPixelPet, so no lowercase prop keys are added, and its frames use only the
        // keys listed here.
        var palette = new Dictionary<string, string>
        {
            ["O"] = "#231710",
            ["W"] = "#9C5525",
            ["H"] = "#C87D44",
            ["S"] = "#663313",
            ["L"] = "#EAA86C",
            ["C"] = "#3B1B0A",
            ["R"] = "#C92F2F",
            ["D"] = "#8C1A1A",
            ["G"] = "#F6C945",
            ["Y"] = "#FFF2A6",
            ["M"] = "#D99B5E",
            ["P"] = "#F3E3C8",
            ["K"] = "#FF7AA2",
            ["Z"] = "#94A3B8",
            ["T"] = "#38BDF8"
        };

        // fishSquash: 0 或 1, fishLift: 0~3, malletMode: 0~5
        List<string> DrawWoodenFish(int fishSquash, int fishLift, int malletMode, bool meritRipple, int plusOneOffsetY, bool polishGlow, int polishPhase, bool sleeping, bool hungry)
        {
            // Instead of calling AddOutline, the function draws the border itself by filling an
            // ellipse one pixel larger in 'O' before the body.
            var c = new PixelCanvas32();

            // 本体中心 X 固定为 14，右侧留给鱼槌
            int bodyCenterX = 14;
            // bodyCy moves down with fishSquash and up with fishLift. Squash 1 and lift 0 give 18,
            // and squash 0 and lift 3 give 14.
            int bodyCy = 17 + fishSquash - fishLift;

            // 底座坐垫
            int cushionY = 26 - (fishLift > 1 ? 1 : 0);
            // cushionY is used as the cushion's row. It is 26, or 25 when fishLift is above 1, so the
            // cushion rises with the higher drag frames.
            c.FillEllipse(bodyCenterX, cushionY, 11, 3, 'O');
            // The cushion is a filled ellipse with an 'O' ellipse one pixel larger behind it, the
            // same border method as the body.
            c.FillEllipse(bodyCenterX, cushionY, 10, 2, 'R');
            // 底座金色点缀
            c.DrawLine(6, cushionY + 1, 22, cushionY + 1, 'D');
            c.Set(7, cushionY, 'G');
            c.Set(11, cushionY, 'G');
            c.Set(15, cushionY, 'G');
            c.Set(19, cushionY, 'G');
            // Five gold dots along the cushion's top row at fixed columns.
            c.Set(22, cushionY, 'G');
            // 底座两侧金球
            c.FillRect(3, cushionY + 1, 2, 2, 'G');
            // A small gold ball at each end of the cushion.
            c.FillRect(24, cushionY + 1, 2, 2, 'G');

            // 拍击形变压扁
            int wSquash = 9 + fishSquash;
            // Squashing widens the body by one and flattens it by one. Squash 0 gives radii 9 and
            // 7, and squash 1 gives 10 and 6.
            int hSquash = 7 - fishSquash;

            // 木鱼本体
            // 1. 描边
            c.FillEllipse(bodyCenterX, bodyCy, wSquash + 1, hSquash + 1, 'O');
            // 2. 木色主体
            c.FillEllipse(bodyCenterX, bodyCy, wSquash, hSquash, 'W');
            // 3. 顶部高光
            c.FillEllipse(bodyCenterX - 1, bodyCy - 2, Math.Max(4, wSquash - 3), Math.Max(2, hSquash - 4), 'H');
            // A short light stroke and a dot near the top of the body, placed from hSquash so they
            // follow the flattening.
            c.FillRect(bodyCenterX - 4, bodyCy - hSquash + 2, 5, 1, 'L');
            c.Set(bodyCenterX - 5, bodyCy - hSquash + 3, 'L');
            // 4. 底部纹路与鱼口
            c.DrawLine(bodyCenterX - 6, bodyCy + hSquash - 1, bodyCenterX + 6, bodyCy + hSquash - 1, 'S');
            // Two grain lines above the bottom edge, placed from hSquash.
            c.DrawLine(bodyCenterX - 5, bodyCy + hSquash - 2, bodyCenterX + 5, bodyCy + hSquash - 2, 'S');
            // The dark slot on the left with a rounded end forms the mouth. Its center pixel is
            // then set to the outline color.
            c.FillRect(bodyCenterX - 9, bodyCy + 1, 8, 2, 'C');
            c.FillEllipse(bodyCenterX - 1, bodyCy + 1, 2, 2, 'C');
            c.Set(bodyCenterX - 1, bodyCy + 1, 'O');

            // 5. 刻线
            c.DrawLine(bodyCenterX - 8, bodyCy, bodyCenterX - 3, bodyCy, 'S');
            // Two carved lines across the left half of the body.
            c.DrawLine(bodyCenterX - 8, bodyCy + 3, bodyCenterX - 2, bodyCy + 3, 'S');
            // 眼睛
            c.FillEllipse(bodyCenterX + 5, bodyCy - 1, 1, 1, 'S');
            // The eye's center pixel gets a different color for each mode. hungry is checked
            // before sleeping, and the gold color is used otherwise.
            c.Set(bodyCenterX + 5, bodyCy - 1, hungry ? 'T' : sleeping ? 'S' : 'G');
            // 微笑
            c.DrawLine(bodyCenterX + 3, bodyCy + 2, bodyCenterX + 6, bodyCy + 2, 'S');
            // The smile is two offset lines, one row apart, to the lower right of the eye.
            c.DrawLine(bodyCenterX + 4, bodyCy + 3, bodyCenterX + 7, bodyCy + 3, 'S');

            // 6. 擦拭抛光光点
            if (polishGlow)
            {
                // polishX moves across columns 9, 12 and 15 as polishPhase % 3 goes 0, 1, 2, so
                // the polish streak sweeps over the body.
                int polishX = bodyCenterX - 5 + (polishPhase % 3) * 3;
                // 抛光斜线
                c.DrawLine(polishX, bodyCy - 4, polishX + 2, bodyCy - 2, 'Y');
                // 抛光星光
                c.DrawSparkle(5, 8 + (polishPhase % 2), 'K');
                // The two sparkles bob one row in opposite phase.
                c.DrawSparkle(24, 9 + ((polishPhase + 1) % 2), 'G');
                // 手心暖意
                if (polishPhase % 2 == 0)
                {
                    // A heart appears on even polish phases only.
                    c.DrawHeart(23, 3, 'K');
                }
            }

            // 7. 功德光环
            if (meritRipple)
            {
                // 顶部金线
                c.DrawLine(bodyCenterX - 4, bodyCy - hSquash - 2, bodyCenterX + 4, bodyCy - hSquash - 2, 'Y');
                // 两侧金点
                c.Set(bodyCenterX - 6, bodyCy - hSquash - 1, 'G');
                // Two gold dots flank the gold line, one row lower.
                c.Set(bodyCenterX + 6, bodyCy - hSquash - 1, 'G');
                // 背景星光
                c.DrawSparkle(5, 7, 'Y');
                // The background sparkles are at fixed positions and do not bob.
                c.DrawSparkle(26, 7, 'G');
            }

            // 8. 浮动的 "+1"
            if (plusOneOffsetY >= 0)
            {
                // A negative plusOneOffsetY hides the glyph. Zero or more is its top row, and it
                // spans three rows. The react frames pass 4 down to 0, so the "+1" rises.
                int baseY = plusOneOffsetY;
                // '+'
                c.Set(bodyCenterX - 3, baseY, 'Y');
                // The '+' is five pixels centered on column bodyCenterX−3, with a gold center.
                c.Set(bodyCenterX - 4, baseY + 1, 'Y');
                c.Set(bodyCenterX - 3, baseY + 1, 'G');
                c.Set(bodyCenterX - 2, baseY + 1, 'Y');
                c.Set(bodyCenterX - 3, baseY + 2, 'Y');

                // '1'
                c.Set(bodyCenterX + 1, baseY, 'Y');
                // The '1' is a short stem with a flag at the top and a three-pixel base.
                c.Set(bodyCenterX + 2, baseY, 'G');
                c.Set(bodyCenterX + 2, baseY + 1, 'Y');
                c.Set(bodyCenterX + 2, baseY + 2, 'G');
                c.Set(bodyCenterX + 1, baseY + 2, 'G');
                c.Set(bodyCenterX + 3, baseY + 2, 'G');
            }

            // 鱼槌在本体右侧
            if (malletMode == 0)
            {
                // 待命状态：槌身高斜在鱼的右侧上空
                c.DrawLine(bodyCenterX + 6, 9, bodyCenterX + 14, 4, 'O');
                // Every mallet pose is a handle drawn as two parallel lines, the outline then the
                // wood, with a rounded head made of an outline ellipse and a smaller pale core.
                // Mode 0 is the resting pose high on the right and is used in most idle frames.
                c.DrawLine(bodyCenterX + 6, 10, bodyCenterX + 14, 5, 'M');
                c.FillEllipse(bodyCenterX + 5, 10, 3, 2, 'O');
                c.FillEllipse(bodyCenterX + 5, 10, 2, 1, 'P');
            }
            else if (malletMode == 1)
            {
                // 举起蓄力状态：槌身更高、扬起斜
                c.DrawLine(bodyCenterX + 7, 6, bodyCenterX + 15, 2, 'O');
                // Mode 1 raises the whole mallet about three rows higher than mode 0.
                c.DrawLine(bodyCenterX + 7, 7, bodyCenterX + 15, 3, 'M');
                c.FillEllipse(bodyCenterX + 6, 7, 3, 2, 'O');
                c.FillEllipse(bodyCenterX + 6, 7, 2, 1, 'P');
            }
            else if (malletMode == 2)
            {
                // 敲击关键帧：槌头落在鱼身顶部
                c.DrawLine(bodyCenterX + 3, bodyCy - hSquash - 1, bodyCenterX + 14, bodyCy - hSquash - 5, 'O');
                // Mode 2 places the mallet from the body's top row, so the head lands on the body
                // however it is squashed. With squash 1, bodyCy is 18 and hSquash is 6, so the
                // head is centered at (16, 12).
                c.DrawLine(bodyCenterX + 3, bodyCy - hSquash, bodyCenterX + 14, bodyCy - hSquash - 4, 'M');
                // 槌头
                c.FillEllipse(bodyCenterX + 2, bodyCy - hSquash, 3, 2, 'O');
                c.FillEllipse(bodyCenterX + 2, bodyCy - hSquash, 2, 1, 'P');
                // 金光四溅
                c.Set(bodyCenterX + 1, bodyCy - hSquash - 2, 'Y');
                // Two gold flecks on either side just above the point of impact.
                c.Set(bodyCenterX + 4, bodyCy - hSquash - 2, 'Y');
            }
            else if (malletMode == 3)
            {
                // 弹起回弹过渡状态：稍微升高
                c.DrawLine(bodyCenterX + 5, 8, bodyCenterX + 14, 3, 'O');
                // Mode 3 sits one row higher than the resting pose, as the mallet bounces back.
                c.DrawLine(bodyCenterX + 5, 9, bodyCenterX + 14, 4, 'M');
                c.FillEllipse(bodyCenterX + 4, 9, 3, 2, 'O');
                c.FillEllipse(bodyCenterX + 4, 9, 2, 1, 'P');
            }
            else if (malletMode == 4)
            {
                // 鱼槌斜靠在鱼身右侧
                c.DrawLine(bodyCenterX + 8, 23, bodyCenterX + 15, 17, 'O');
                // Mode 4 leans the mallet low against the right side, at columns 22–29 and rows
                // 17–24. It is used while polishing, sleeping and hungry.
                c.DrawLine(bodyCenterX + 8, 24, bodyCenterX + 15, 18, 'M');
                c.FillEllipse(bodyCenterX + 8, 23, 2, 2, 'O');
                c.FillEllipse(bodyCenterX + 8, 23, 1, 1, 'P');
            }
            else
            {
                // 拖拽飞扬状态
                c.DrawLine(bodyCenterX + 7, 8 - (fishLift % 2), bodyCenterX + 15, 5 - (fishLift % 2), 'O');
                // Any other value, including the 5 passed by the drag frames, lands here. fishLift
                // % 2 raises the mallet one row on odd lift values, so it bobs with the fish.
                c.DrawLine(bodyCenterX + 7, 9 - (fishLift % 2), bodyCenterX + 15, 6 - (fishLift % 2), 'M');
                c.FillEllipse(bodyCenterX + 6, 9 - (fishLift % 2), 3, 2, 'O');
                c.FillEllipse(bodyCenterX + 6, 9 - (fishLift % 2), 2, 1, 'P');
            }


            // sleeping is checked before hungry, so a frame with both set shows only the Zzz.
            if (sleeping)
            {
                // 睡眠
                c.DrawZzz(21, 4, 'Z');
            }
            else if (hungry)
            {
                // 挨饿状态：眉头与泪滴
                c.DrawLine(3, 5, 7, 5, 'Z');
                // A brow line and a slanted stroke in the top-left corner.
                c.DrawLine(4, 6, 6, 8, 'Z');

                // The tear starts just below the eye and ends in one light pixel at bodyCy+3.
                c.FillRect(bodyCenterX + 5, bodyCy + 1, 1, 2, 'T');
                c.Set(bodyCenterX + 5, bodyCy + 3, 'Y');
            }

            // Like the other draw functions, this returns the rows and drops the canvas.
            return c.ToRows();
        }

        // The body stays still through the idle cycle and only the mallet moves: mode 3 in frame 2
        // and mode 1 in frame 4.
        var idle = new List<List<string>>
        {
            DrawWoodenFish(0, 0, 0, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 0, 0, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 0, 3, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 0, 0, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 0, 1, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 0, 0, false, -1, false, 0, false, false),
        };

        // react: 敲击
        var react = new List<List<string>>
        {
            DrawWoodenFish(0, 0, 1, false, -1, false, 0, false, false),
            DrawWoodenFish(1, 0, 2, true, 4, false, 0, false, false),   // 敲击
            DrawWoodenFish(1, 0, 2, true, 3, false, 0, false, false),   // +1 上升
            DrawWoodenFish(0, 0, 3, true, 2, false, 0, false, false),   // 回弹
            DrawWoodenFish(0, 0, 0, false, 1, false, 0, false, false),
            DrawWoodenFish(0, 0, 0, false, 0, false, 0, false, false),  // +1 最终消散
        };

        // pet: 擦拭抛光
        var pet = new List<List<string>>
        {
            DrawWoodenFish(0, 0, 4, false, -1, true, 0, false, false),
            DrawWoodenFish(0, 0, 4, false, -1, true, 1, false, false),
            DrawWoodenFish(0, 0, 4, false, -1, true, 2, false, false),
            DrawWoodenFish(0, 0, 4, false, -1, true, 1, false, false),
            DrawWoodenFish(0, 0, 4, false, -1, true, 0, false, false),
            DrawWoodenFish(0, 0, 4, false, -1, true, 2, false, false),
        };

        // drag: 悬空飞扬
        var drag = new List<List<string>>
        {
            DrawWoodenFish(0, 2, 5, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 3, 5, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 2, 5, false, -1, false, 0, false, false),
            DrawWoodenFish(0, 1, 5, false, -1, false, 0, false, false),
        };

        // The sleep and hungry states are single static frames with the mallet resting in mode 4.
        var sleep = new List<List<string>> { DrawWoodenFish(0, 0, 4, false, -1, false, 0, true, false) };

        var hungry = new List<List<string>> { DrawWoodenFish(0, 0, 4, false, -1, false, 0, false, true) };

        // full: 功德圆满星光
        var full = new List<List<string>>(6);
        // Six frames are built in a loop so the squash, lift and rising "+1" come from the index.
        for (int i = 0; i < 6; i++)
        {
            // For i from 0 to 5 this gives fishSquash 1,0,1,0,1,0, fishLift 0,1,0,0,1,0 and "+1"
            // rows 4,3,2,1,0,0. The mallet stays in mode 3 with the merit glow on.
            var fs = DrawWoodenFish(i % 2 == 0 ? 1 : 0, (i % 3 == 1) ? 1 : 0, 3, true, Math.Max(0, 4 - i), false, 0, false, false);
            // DrawWoodenFish returns rows, so the frame is loaded back into a canvas to draw the
            // extra sparkles and lines over it.
            var fsCanvas = PixelCanvas32.FromRows(fs);
            // 星光
            fsCanvas.DrawSparkle(4, 4 + (i % 2), 'Y');
            fsCanvas.DrawSparkle(26, 4 + ((i + 1) % 2), 'G');
            // The third sparkle sits above the middle of the body and bobs one row with i.
            fsCanvas.DrawSparkle(15, 2 + (i % 2), 'Y');
            // 左右金线
            if (i % 2 == 0)
            {
                // The gold lines on both sides appear on even frames only.
                fsCanvas.DrawLine(6, 12, 8, 10, 'G');
                fsCanvas.DrawLine(23, 10, 25, 12, 'G');
            }
            // The finished canvas is copied back into rows for the list.
            full.Add(fsCanvas.ToRows());
        }

        // satisfied: 爱心与星光
        var satisfied = new List<List<string>>(6);
        for (int i = 0; i < 6; i++)
        {
            // Each base frame alternates lift between 0 and 1 and runs the polish streak through
            // its three positions using i % 3.
            var pc = PixelCanvas32.FromRows(DrawWoodenFish(0, i % 2, 4, false, -1, true, i % 3, false, false));
            // polishBounce cycles through 5, 4, 3, so the hearts rise over three frames. The right
            // heart sits one row lower than the left.
            int polishBounce = 5 - (i % 3);
            pc.DrawHeart(3, polishBounce, 'K');
            pc.DrawHeart(23, polishBounce + 1, 'K');
            pc.DrawSparkle(14 + (i % 3), 3, 'Y');
            pc.DrawSparkle(7, 13 - (i % 2), 'G');
            satisfied.Add(pc.ToRows());
        }

        // This definition is built directly, so feed, pet, hungry, full and satisfied use the
        // hand-made lists above and the rates listed here. The feed state shares the same list
        // object as react.
        return new GripPetDefinition
        {
            SchemaVersion = 2,
            Id = "wooden-fish",
            Name = "功德木鱼",
            NameEn = "Wooden Fish",
            Author = "TalroVik",
            Description = "32×32 敲木鱼桌宠：点击敲击冒金色功德 +1、滚轮擦拭抛光、满 30 击功德圆满、抚摸 30 秒禅意满足",
            Mode = "pixel",
            Fps = 8,
            BouncePx = 0.8,
            IsBuiltIn = true,
            Pixel = new GripPetPixelData
            {
                Width = 32,
                Height = 32,
                Palette = palette,
                Frames = idle,
                States = new Dictionary<string, List<List<string>>>
                {
                    ["idle"] = idle,
                    ["react"] = react,
                    ["drag"] = drag,
                    ["sleep"] = sleep,
                    ["feed"] = react,
                    ["pet"] = pet,
                    ["hungry"] = hungry,
                    ["full"] = full,
                    ["satisfied"] = satisfied
                },
                StateFps = new Dictionary<string, double>
                {
                    ["idle"] = 4.5,
                    ["react"] = 11,
                    ["drag"] = 9,
                    ["sleep"] = 1,
                    ["feed"] = 12,
                    ["pet"] = 8,
                    ["hungry"] = 1,
                    ["full"] = 7.5,
                    ["satisfied"] = 6.5
                }
            }
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 模板工厂
    // ═══════════════════════════════════════════════════════════════════════════

    private static GripPetDefinition CreateBuiltInPixelPet(
        string id,
        string name,
        string nameEn,
        string description,
        Dictionary<string, string> palette,
        double defaultFps,
        double bouncePx,
        List<List<string>> idleFrames,
        List<List<string>> reactFrames,
        List<List<string>> dragFrames,
        List<List<string>> sleepFrames,
        double idleFps,
        double reactFps,
        double dragFps)
    {
        // 扩展交互道具色板
        var fullPalette = new Dictionary<string, string>(palette, StringComparer.Ordinal)
        {
            ["o"] = "#1E1B24",
            ["h"] = "#FF5C8A",
            ["j"] = "#FF9EB8",
            ["g"] = "#FDE047",
            ["w"] = "#FFFFFF",
            ["q"] = "#38BDF8",
            ["u"] = "#64748B",
            ["v"] = "#334155",
            ["m"] = "#FFD4A8",
            ["f"] = ResolveTreatPrimaryColor(id),
            ["e"] = ResolveTreatAccentColor(id)
        };

        // 交互状态帧
        var feedFrames = BuildFeedFrames(id, idleFrames, reactFrames);
        // Each derived builder copies chosen idle or react frames into new canvases and draws
        // props over them, so the source lists are read but not changed. The derived frames are
        // built once, here.
        var pettingFrames = BuildPettingFrames(idleFrames, reactFrames);
        // The hungry state needs only the idle frames.
        var hungryFrames = BuildHungryFrames(idleFrames);
        var fullFrames = BuildFullFrames(id, idleFrames, reactFrames);
        var satisfiedFrames = BuildSatisfiedFrames(idleFrames, reactFrames);

        // Palette receives the merged copy. The 'f' and 'e' keys there come from the pet's id and
        // color the props in the derived frames, and the dictionary passed in is left as it was.
        // Frames points to the same idle list as the "idle" state.
        return new GripPetDefinition
        {
            SchemaVersion = 2,
            Id = id,
            Name = name,
            NameEn = nameEn,
            Author = "TalroVik",
            Description = description,
            Mode = "pixel",
            Fps = defaultFps,
            BouncePx = bouncePx,
            IsBuiltIn = true,
            Pixel = new GripPetPixelData
            {
                Width = 32,
                Height = 32,
                Palette = fullPalette,
                Frames = idleFrames,
                States = new Dictionary<string, List<List<string>>>
                {
                    ["idle"] = idleFrames,
                    ["react"] = reactFrames,
                    ["drag"] = dragFrames,
                    ["sleep"] = sleepFrames,
                    ["feed"] = feedFrames,
                    ["pet"] = pettingFrames,
                    ["hungry"] = hungryFrames,
                    ["full"] = fullFrames,
                    ["satisfied"] = satisfiedFrames
                },
                StateFps = new Dictionary<string, double>
                {
                    ["idle"] = idleFps,
                    ["react"] = reactFps,
                    ["drag"] = dragFps,
                    ["sleep"] = 1.0,
                    ["feed"] = 9.5,
                    ["pet"] = 8.5,
                    ["hungry"] = 1.0,
                    ["full"] = 6.5,
                    ["satisfied"] = 6.0
                }
            }
        };
    }

    /// <summary>
    /// Maps a pet id to the main treat color, stored under 'f'. Any id not listed in the switch
    /// gets the default color.
    /// </summary>
    private static string ResolveTreatPrimaryColor(string id)
    {
        return id switch
        {
            "pixel-cat" => "#38BDF8",
            "pixel-luigi" => "#22C55E",
            "cyber-bot" => "#34D399",
            "iron-hero" => "#22D3EE",
            "princess-zelda" => "#FF4D6D",
            "happy-slime" => "#FB923C",
            _ => "#EF4444"
        };
    }

    /// <summary>
    /// Maps a pet id to the treat's accent color, stored under 'e'. Two ids share each of the first
    /// and third arms, and ids not listed get the default.
    /// </summary>
    private static string ResolveTreatAccentColor(string id)
    {
        return id switch
        {
            "pixel-mario" or "pixel-luigi" => "#FFF4E6",
            "pixel-cat" => "#BAE6FD",
            "cyber-bot" or "iron-hero" => "#FDE047",
            "princess-zelda" => "#FACC15",
            _ => "#4ADE80"
        };
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 交互状态帧构建
    // ═══════════════════════════════════════════════════════════════════════════

    private static List<List<string>> BuildFeedFrames(string id, List<List<string>> idleFrames, List<List<string>> reactFrames)
    {
        // Builds a fixed six-frame feeding sequence: the treat flies in over phases 0–2, then
        // blush, hearts and sparkles show over phases 3–5.
        var frames = new List<List<string>>(6);
        for (int phase = 0; phase < 6; phase++)
        {
            // Indexes are capped with Math.Min at the last frame, so shorter lists still work.
            // idleFrames[0] needs at least one idle frame. With six-frame lists the phases use
            // idle 0, idle 5, idle 2, react 1, react 2 and react 4.
            var baseFrame = phase switch
            {
                0 => idleFrames[0],
                1 => idleFrames[Math.Min(5, idleFrames.Count - 1)],
                2 => idleFrames[Math.Min(2, idleFrames.Count - 1)],
                3 => reactFrames[Math.Min(1, reactFrames.Count - 1)],
                4 => reactFrames[Math.Min(2, reactFrames.Count - 1)],
                _ => reactFrames[Math.Min(4, reactFrames.Count - 1)]
            };

            // Phases 1 and 3 shift the base frame one row down and phase 4 one row up, which makes
            // a small bob.
            int offsetY = (phase == 1 || phase == 3) ? 1 : phase == 4 ? -1 : 0;
            // FromRows shifts every pixel of the base frame. Pixels pushed past an edge are
            // dropped, and the row left behind stays empty.
            var canvas = PixelCanvas32.FromRows(baseFrame, 0, offsetY);

            // The treat moves from (24, 9) to (21, 13) to (18, 16), toward the face. It is drawn
            // at fixed canvas positions after the shift, so it does not follow offsetY.
            if (phase == 0)
            {
                DrawThemedTreat(canvas, id, 24, 9); // 抛出
                canvas.DrawSparkle(28, 5, 'g');
            }
            else if (phase == 1)
            {
                DrawThemedTreat(canvas, id, 21, 13); // 飞行中
            }
            else if (phase == 2)
            {
                DrawThemedTreat(canvas, id, 18, 16); // 落到嘴边
                // Two crumbs around the treat in the gold and treat colors.
                canvas.Set(22, 13, 'g');
                canvas.Set(23, 18, 'f');
            }
            else if (phase == 3)
            {
                // The blush is drawn at fixed rows 15, not moved with the phase-3 shift.
                canvas.FillRect(8, 15, 2, 1, 'j');
                canvas.FillRect(22, 15, 2, 1, 'j');
                canvas.DrawSparkle(5, 8, 'g');
                canvas.DrawSparkle(26, 9, 'g');
            }
            else if (phase == 4)
            {
                // A heart with a one-pixel highlight in the top right.
                canvas.DrawHeart(23, 3, 'h');
                canvas.Set(24, 4, 'j');
                canvas.DrawSparkle(4, 6, 'g');
                canvas.DrawSparkle(27, 12, 'g');
            }
            else
            {
                // In the last phase the heart moves one pixel left and one row up from phase 4.
                canvas.DrawHeart(22, 2, 'h');
                canvas.Set(23, 3, 'j');
                canvas.DrawSparkle(6, 5, 'g');
            }

            // Each phase's canvas becomes one frame.
            frames.Add(canvas.ToRows());
        }
        return frames;
    }

    /// <summary>
    /// Builds six frames of a hand stroking the head while hearts rise on both sides.
    /// </summary>
    private static List<List<string>> BuildPettingFrames(List<List<string>> idleFrames, List<List<string>> reactFrames)
    {
        var frames = new List<List<string>>(6);
        for (int phase = 0; phase < 6; phase++)
        {
            // Indexes are capped at the last frame. With six-frame lists the sequence alternates
            // idle frame 3 with react frames 4, 1 and 5.
            var baseFrame = phase switch
            {
                0 => idleFrames[Math.Min(3, idleFrames.Count - 1)],
                1 => reactFrames[Math.Min(4, reactFrames.Count - 1)],
                2 => idleFrames[Math.Min(3, idleFrames.Count - 1)],
                3 => reactFrames[Math.Min(1, reactFrames.Count - 1)],
                4 => idleFrames[Math.Min(3, idleFrames.Count - 1)],
                _ => reactFrames[Math.Min(5, reactFrames.Count - 1)]
            };

            // The base frame moves one column right on phases 1 and 4 and one left on 2 and 5.
            // Even phases also drop it one row.
            int offsetX = (phase == 1 || phase == 4) ? 1 : (phase == 2 || phase == 5) ? -1 : 0;
            int offsetY = phase % 2 == 0 ? 1 : 0;
            var canvas = PixelCanvas32.FromRows(baseFrame, offsetX, offsetY);

            // handX steps through 10, 13, 15 and 12 as phase % 4 goes 0 to 3, then phases 4 and 5
            // repeat 10 and 13. handY alternates between rows 2 and 3.
            int handX = 12 + (phase % 4 == 0 ? -2 : phase % 4 == 1 ? 1 : phase % 4 == 2 ? 3 : 0);
            int handY = 2 + (phase % 2);
            canvas.FillRect(handX, handY, 6, 3, 'm'); // 抚摸的手掌
            // The palm is framed on all four sides by one-pixel lines that leave the corners open.
            canvas.DrawLine(handX - 1, handY + 1, handX - 1, handY + 2, 'o');
            canvas.DrawLine(handX + 6, handY + 1, handX + 6, handY + 2, 'o');
            canvas.DrawLine(handX, handY - 1, handX + 5, handY - 1, 'o');
            canvas.DrawLine(handX, handY + 3, handX + 5, handY + 3, 'o');
            canvas.Set(handX + 1, handY, 'w'); // 手掌高光

            // The left heart steps through rows 9, 7, 5, and the right heart through 10, 8, 12,
            // because of the +1 inside its modulo.
            int leftHeartY = 9 - (phase % 3) * 2;
            int rightHeartY = 12 - ((phase + 1) % 3) * 2;
            canvas.DrawHeart(2, leftHeartY, 'h');
            canvas.Set(3, leftHeartY + 1, 'j'); // 爱心高光
            canvas.DrawHeart(24, rightHeartY, 'h');
            canvas.Set(25, rightHeartY + 1, 'j');

            if (phase % 2 == 1)
            {
                // An extra sparkle appears on odd phases only.
                canvas.DrawSparkle(5, 3, 'j');
            }

            frames.Add(canvas.ToRows());
        }
        return frames;
    }

    private static List<List<string>> BuildHungryFrames(List<List<string>> idleFrames)
    {
        // Produces one frame: idle frame 0 moved one column left and two rows down. idleFrames
        // must contain at least one frame.
        var canvas = PixelCanvas32.FromRows(idleFrames[0], -1, 2);
        
        // 头顶灰色阴霾线
        canvas.DrawLine(3, 3, 3, 9, 'u');
        // Three short vertical strokes of different lengths in the top-left corner.
        canvas.DrawLine(5, 2, 5, 8, 'u');
        canvas.DrawLine(7, 3, 7, 7, 'u');

        // 泪滴
        canvas.FillRect(9, 13, 2, 3, 'q');
        canvas.Set(9, 13, 'w'); // 高光
        canvas.Set(10, 16, 'q'); // 液滴

        // 空碗
        canvas.DrawLine(22, 26, 29, 26, 'o');
        canvas.FillRect(22, 27, 8, 2, 'u'); // 碗身
        canvas.FillRect(23, 29, 6, 1, 'v'); // 碗底阴影
        // The bowl's sides and bottom are separate outline lines, which leave its corners open.
        canvas.DrawLine(21, 27, 21, 29, 'o');
        canvas.DrawLine(30, 27, 30, 29, 'o');
        canvas.DrawLine(22, 30, 29, 30, 'o');

        // 碗沿高光
        canvas.DrawLine(23, 27, 28, 27, 'w');
        canvas.Set(26, 22, 'u'); // 空碗上方的小菱形
        canvas.Set(25, 23, 'u');
        canvas.Set(27, 23, 'u');
        canvas.Set(26, 24, 'u');

        // A one-element list, so the hungry state is a single still frame.
        return [canvas.ToRows()];
    }

    private static List<List<string>> BuildFullFrames(string id, List<List<string>> idleFrames, List<List<string>> reactFrames)
    {
        var frames = new List<List<string>>(6);
        for (int phase = 0; phase < 6; phase++)
        {
            // Even phases use react frame 4 and odd phases idle frame 3, each capped at the last
            // available frame.
            var baseFrame = phase % 2 == 0 ? reactFrames[Math.Min(4, reactFrames.Count - 1)] : idleFrames[Math.Min(3, idleFrames.Count - 1)];
            // The same side-to-side and bobbing offsets as the petting frames.
            int offsetX = (phase == 1 || phase == 4) ? 1 : (phase == 2 || phase == 5) ? -1 : 0;
            int offsetY = phase % 2 == 0 ? 1 : 0;
            var canvas = PixelCanvas32.FromRows(baseFrame, offsetX, offsetY);

            // 腮红
            canvas.FillRect(7, 16 + offsetY, 2, 1, 'j');
            // The blush follows offsetY but not offsetX.
            canvas.FillRect(23, 16 + offsetY, 2, 1, 'j');

            // 装满的碗
            canvas.DrawLine(22, 26, 29, 26, 'o');
            canvas.FillRect(22, 27, 8, 2, 'g'); // 碗中食物
            canvas.FillRect(23, 29, 6, 1, 'e'); // 碗底
            // The bowl outline matches the hungry bowl, but its inside is painted in food and
            // treat colors.
            canvas.DrawLine(21, 27, 21, 29, 'o');
            canvas.DrawLine(30, 27, 30, 29, 'o');
            canvas.DrawLine(22, 30, 29, 30, 'o');

            // 碗上的道具
            canvas.FillRect(24, 24, 4, 2, 'f');
            // The white and accent pixels on the treat sitting on the bowl.
            canvas.Set(25, 23, 'w');
            canvas.Set(27, 24, 'e');

            // 星光
            int sparkleY = 6 - (phase % 3) * 2;
            // sparkleY cycles through 6, 4, 2 by phase % 3. The left sparkle sits two rows lower
            // than the right.
            canvas.DrawSparkle(5, sparkleY + 2, 'g'); // 左闪
            canvas.DrawSparkle(26, sparkleY, 'g');    // 右闪

            if (phase % 2 == 0)
            {
                // On even phases a heart appears above the head.
                canvas.DrawHeart(13, 2, 'h');
                canvas.Set(14, 3, 'j');
            } else
            {
                // Only odd phases reach this branch, so 10 − (phase % 2) always comes to row 9.
                canvas.FillEllipse(7, 10 - (phase % 2), 2, 2, 'w');
                canvas.Set(7, 10 - (phase % 2), 'j');
                canvas.DrawSparkle(16, 3, 'g');
            }

            // Each phase's canvas becomes one frame.
            frames.Add(canvas.ToRows());
        }
        return frames;
    }

    private static List<List<string>> BuildSatisfiedFrames(List<List<string>> idleFrames, List<List<string>> reactFrames)
    {
        var frames = new List<List<string>>(6);
        for (int phase = 0; phase < 6; phase++)
        {
            // Phases 0 and 3 use react frame 4, phases 1 and 4 use idle frame 3, and phases 2 and
            // 5 use react frame 2, each capped at the last available frame.
            var baseFrame = phase switch
            {
                0 or 3 => reactFrames[Math.Min(4, reactFrames.Count - 1)],
                1 or 4 => idleFrames[Math.Min(3, idleFrames.Count - 1)],
                _ => reactFrames[Math.Min(2, reactFrames.Count - 1)]
            };

            // The base frame moves one column right on phases 0–1, one left on phases 3–4 and
            // stays put on 2 and 5. Even phases drop it one row.
            int offsetX = (phase is 0 or 1) ? 1 : (phase is 3 or 4) ? -1 : 0;
            int offsetY = phase % 2 == 0 ? 1 : 0;
            var canvas = PixelCanvas32.FromRows(baseFrame, offsetX, offsetY);

            // 腮红
            canvas.FillRect(7, 15 + offsetY, 2, 2, 'j');
            // A 2×2 blush that follows offsetY but not offsetX.
            canvas.FillRect(23, 15 + offsetY, 2, 2, 'j');

            // The left heart steps through rows 8, 6, 4 and the right through 8, 6, 10, so the two
            // rise out of step.
            int leftHeartY = 8 - (phase % 3) * 2;
            int rightHeartY = 10 - ((phase + 1) % 3) * 2;

            canvas.DrawHeart(2, leftHeartY, 'h');
            canvas.Set(3, leftHeartY + 1, 'j');
            canvas.DrawHeart(24, rightHeartY, 'h');
            canvas.Set(25, rightHeartY + 1, 'j');

            // Even phases add a top heart with a white highlight and two gold sparkles. Odd phases
            // show three sparkles instead.
            if (phase % 2 == 0)
            {
                canvas.DrawHeart(13, 2, 'h');
                canvas.Set(14, 3, 'w');
                canvas.DrawSparkle(8, 3, 'g');
                canvas.DrawSparkle(23, 3, 'g');
            } else
            {
                canvas.DrawSparkle(15, 2, 'g');
                canvas.DrawSparkle(4, 15, 'j');
                canvas.DrawSparkle(27, 14, 'j');
            }

            frames.Add(canvas.ToRows());
        }
        return frames;
    }

    /// <summary> 按宠物绘制专属投喂道具 </summary>
    private static void DrawThemedTreat(PixelCanvas32 c, string id, int cx, int cy)
    {
        // The treat shape is picked from the same id strings used by the two color resolvers. The
        // 'f' and 'e' keys it paints become that pet's treat colors through the merged palette, so
        // this only works on frames that use that palette.
        if (id == "pixel-mario" || id == "pixel-luigi")
        {
            // 金币
            c.FillEllipse(cx, cy - 1, 3, 2, 'f');
            c.Set(cx - 1, cy - 2, 'w'); // 闪烁高光
            c.Set(cx + 1, cy - 1, 'w');
            c.FillRect(cx - 2, cy + 1, 4, 2, 'e'); // 金币侧边阴影
            // An outline line along the coin's top edge.
            c.DrawLine(cx - 2, cy - 3, cx + 2, cy - 3, 'o');
        }
        else if (id == "pixel-cat")
        {
            // 小鱼
            c.FillEllipse(cx, cy, 3, 2, 'f');
            c.Set(cx - 1, cy, 'e');
            c.Set(cx + 1, cy - 1, 'o');
            // The tail fin is a triangle on the right with its point toward the body.
            c.FillTriangle(cx + 3, cy, cx + 5, cy - 2, cx + 5, cy + 2, 'f');
        }
        else if (id == "cyber-bot" || id == "iron-hero")
        {
            // 能量芯片
            c.FillRect(cx - 2, cy - 2, 5, 5, 'o');
            // An outlined 5×5 chip with a 3×3 colored core and one white center pixel.
            c.FillRect(cx - 1, cy - 1, 3, 3, 'f');
            c.Set(cx, cy, 'w');
            c.Set(cx, cy - 3, 'e');
        }
        else if (id == "princess-zelda")
        {
            // 爱心宝石
            c.DrawHeart(cx - 2, cy - 2, 'f');
            // The heart is drawn from (cx−2, cy−2) so its 5×4 shape sits roughly centered on (cx,
            // cy).
            c.Set(cx - 1, cy - 1, 'w');
            c.Set(cx, cy - 3, 'e');
        }
        else
        {
            // 果冻糖果
            c.FillEllipse(cx, cy, 3, 3, 'f');
            // A one-pixel highlight at the top left of the round candy.
            c.Set(cx - 1, cy - 1, 'w');
            // A short stem rising to the right from the top of the candy.
            c.DrawLine(cx, cy - 3, cx + 2, cy - 4, 'e');
            c.Set(cx + 1, cy - 3, 'e');
        }
    }


    /// <summary> 32×32 像素画布 </summary>
    private sealed class PixelCanvas32
    {
        /// <summary>
        /// The size is fixed at 32. Every drawing method writes through Set, which ignores
        /// out-of-range cells, so shapes can be placed partly off the canvas and are clipped.
        /// </summary>
        private const int Size = 32;
        /// <summary>
        /// The grid is indexed [y, x], row first, matching the row strings ToRows produces.
        /// </summary>
        private readonly char[,] _grid = new char[Size, Size];

        public PixelCanvas32()
        {
            // '.' marks an empty cell. AddOutline and FromRows rely on it, and draw code can erase
            // a pixel by writing it.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    _grid[y, x] = '.';
        }

        /// <summary>
        /// Copies a frame into a new canvas, moving every pixel by shiftX and shiftY. Pixels
        /// shifted past an edge are dropped.
        /// </summary>
        public static PixelCanvas32 FromRows(IReadOnlyList<string> rows, int shiftX = 0, int shiftY = 0)
        {
            var c = new PixelCanvas32();
            // At most 32 rows and 32 columns are read. Shorter rows or fewer rows leave the rest
            // empty.
            int rowCount = Math.Min(Size, rows.Count);
            for (int y = 0; y < rowCount; y++)
            {
                var row = rows[y];
                int colCount = Math.Min(Size, row.Length);
                for (int x = 0; x < colCount; x++)
                {
                    char ch = row[x];
                    // Both '.' and ' ' count as empty and are skipped, so a space in the input
                    // comes out as '.'.
                    if (ch == '.' || ch == ' ') continue;
                    c.Set(x + shiftX, y + shiftY, ch);
                }
            }
            return c;
        }

        /// <summary>
        /// Writes a cell only when both coordinates are in 0–31. Anything else is ignored without
        /// an error.
        /// </summary>
        public void Set(int x, int y, char ch)
        {
            if (x >= 0 && x < Size && y >= 0 && y < Size)
                _grid[y, x] = ch;
        }

        /// <summary>
        /// Fills x to x+w−1 and y to y+h−1. A width or height of zero or less draws nothing.
        /// </summary>
        public void FillRect(int x, int y, int w, int h, char ch)
        {
            for (int yy = y; yy < y + h; yy++)
                for (int xx = x; xx < x + w; xx++)
                    Set(xx, yy, ch);
        }

        /// <summary>
        /// Fills every cell whose offset from (cx, cy) satisfies the ellipse test below. A radius
        /// of zero or less draws nothing.
        /// </summary>
        public void FillEllipse(int cx, int cy, int rx, int ry, char ch)
        {
            if (rx <= 0 || ry <= 0) return;
            // a and b hold the squared radii used in the test.
            double a = rx * rx;
            double b = ry * ry;
            for (int y = cy - ry; y <= cy + ry; y++)
            {
                for (int x = cx - rx; x <= cx + rx; x++)
                {
                    double dx = x - cx;
                    double dy = y - cy;
                    // The limit of 1.05 also takes cells just outside the exact ellipse, which
                    // fills out the edges. For rx = ry = 2, (2, 0) gives 1.0 and is filled, while
                    // (2, 1) gives 1.25 and is not.
                    if ((dx * dx) / a + (dy * dy) / b <= 1.05)
                        Set(x, y, ch);
                }
            }
        }

        public void FillTriangle(int x1, int y1, int x2, int y2, int x3, int y3, char ch)
        {
            // A cross product whose sign tells which side of the line from a to b the point p lies
            // on. It is zero on the line itself.
            static int Edge(int ax, int ay, int bx, int by, int px, int py)
            {
                return (px - ax) * (by - ay) - (py - ay) * (bx - ax);
            }

            // The box around the triangle is clamped to the canvas, so cells off the canvas are
            // never tested.
            int minX = Math.Max(0, Math.Min(x1, Math.Min(x2, x3)));
            int maxX = Math.Min(Size - 1, Math.Max(x1, Math.Max(x2, x3)));
            int minY = Math.Max(0, Math.Min(y1, Math.Min(y2, y3)));
            int maxY = Math.Min(Size - 1, Math.Max(y1, Math.Max(y2, y3)));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int e1 = Edge(x1, y1, x2, y2, x, y);
                    int e2 = Edge(x2, y2, x3, y3, x, y);
                    int e3 = Edge(x3, y3, x1, y1, x, y);
                    // A cell is filled unless its edge values have both signs. That way triangles
                    // in either winding order work, and cells lying exactly on an edge are
                    // included.
                    bool hasNeg = e1 < 0 || e2 < 0 || e3 < 0;
                    bool hasPos = e1 > 0 || e2 > 0 || e3 > 0;
                    if (!(hasNeg && hasPos))
                        Set(x, y, ch);
                }
            }
        }

        /// <summary>
        /// Draws a Bresenham line with integer steps in any direction, including both endpoints.
        /// </summary>
        public void DrawLine(int x0, int y0, int x1, int y1, char ch)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            // err keeps track of how far the drawn line has drifted from the true line. dy is kept
            // negative so one sum covers both axes.
            int err = dx + dy;
            while (true)
            {
                // From (11, 21) to (13, 21) this sets x 11, 12 and 13. err starts at 2, and each
                // step has e2 = 4, which moves x and not y.
                Set(x0, y0, ch);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                // Step in x when the error allows it.
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                // Step in y. Both steps can happen in one pass, which gives a diagonal move.
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Draws the line three times: as given, one column right, and one row down, so it is about
        /// two pixels thick toward the lower right.
        /// </summary>
        public void DrawThickLine(int x0, int y0, int x1, int y1, char ch)
        {
            DrawLine(x0, y0, x1, y1, ch);
            DrawLine(x0 + 1, y0, x1 + 1, y1, ch);
            DrawLine(x0, y0 + 1, x1, y1 + 1, ch);
        }

        public void AddOutline(char outlineCh)
        {
            // The tests read a copy of the grid, so newly added outline cells are not treated as
            // shape. Without it the outline would spread right and down across the whole canvas in
            // one pass.
            var snapshot = (char[,])_grid.Clone();
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Only empty cells can become outline, so painted pixels are never changed.
                    if (snapshot[y, x] != '.') continue;
                    // Only the four direct neighbours count, so cells touching the shape only at a
                    // corner stay empty.
                    bool touch =
                        (x > 0 && snapshot[y, x - 1] != '.') ||
                        (x < Size - 1 && snapshot[y, x + 1] != '.') ||
                        (y > 0 && snapshot[y - 1, x] != '.') ||
                        (y < Size - 1 && snapshot[y + 1, x] != '.');
                    // Every shape drawn before this call gets the border, and anything drawn
                    // afterwards does not.
                    if (touch)
                        _grid[y, x] = outlineCh;
                }
            }
        }

        /// <summary>
        /// A five-pixel plus sign centered on (cx, cy).
        /// </summary>
        public void DrawSparkle(int cx, int cy, char ch)
        {
            Set(cx, cy, ch);
            Set(cx - 1, cy, ch);
            Set(cx + 1, cy, ch);
            Set(cx, cy - 1, ch);
            Set(cx, cy + 1, ch);
        }

        /// <summary>
        /// A heart 5 wide and 4 tall from (x, y): two top pixels, a full row of five, a row of
        /// three, then one bottom pixel at x+2.
        /// </summary>
        public void DrawHeart(int x, int y, char ch)
        {
            Set(x + 1, y, ch);
            Set(x + 3, y, ch);
            FillRect(x, y + 1, 5, 1, ch);
            FillRect(x + 1, y + 2, 3, 1, ch);
            Set(x + 2, y + 3, ch);
        }

        /// <summary>
        /// A lightning glyph 3 wide and 4 tall from (x, y).
        /// </summary>
        public void DrawBolt(int x, int y, char ch)
        {
            Set(x + 1, y, ch);
            Set(x, y + 1, ch);
            Set(x + 1, y + 1, ch);
            Set(x + 2, y + 1, ch);
            Set(x + 1, y + 2, ch);
            Set(x, y + 3, ch);
        }

        /// <summary>
        /// A 4×4 'Z': top and bottom rows of four with a two-pixel diagonal between them.
        /// </summary>
        public void DrawZzz(int x, int y, char ch)
        {
            DrawLine(x, y, x + 3, y, ch);
            Set(x + 2, y + 1, ch);
            Set(x + 1, y + 2, ch);
            DrawLine(x, y + 3, x + 3, y + 3, ch);
        }

        /// <summary>
        /// A 3×3 'Z': top and bottom rows of three with one middle pixel.
        /// </summary>
        public void DrawSmallZ(int x, int y, char ch)
        {
            DrawLine(x, y, x + 2, y, ch);
            Set(x + 1, y + 1, ch);
            DrawLine(x, y + 2, x + 2, y + 2, ch);
        }

        /// <summary>
        /// Returns 32 strings of 32 characters, one per row.
        /// </summary>
        public List<string> ToRows()
        {
            var rows = new List<string>(Size);
            // One buffer is reused for all rows. Each new string copies it, so later rows do not
            // change earlier ones.
            var chars = new char[Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                    chars[x] = _grid[y, x];
                rows.Add(new string(chars));
            }
            return rows;
        }
    }
}
