// The host's commands: one a line, for input, frames, the world, popups, settings and dumps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public class Commands
    {
        private readonly GameObject _manager;

        public Commands(GameObject manager) => _manager = manager;

        private static void Print(string line) => LogSink.Write(line);
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>
        /// Frames advance only through RunFrame, one call per frame, so the world stands still
        /// between commands. A Unity player loop runs on its own.
        /// </summary>
        private static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.RunFrame(); }

        private static void Tap(KeyCode key) { Input.Press(key); Frames(1); Input.Release(key); Frames(1); }

        public void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "key": Input.Press(Key(w[1])); break;
                case "up": Input.Release(Key(w[1])); break;
                case "tap": Tap(Key(w[1])); break;
                // Input.mousePosition can be set here, unlike Unity's read-only property.
                case "mouse": Input.mousePosition = new Vector2(F(w[1]), F(w[2])); break;
                case "at": Input.mousePosition = At(w); break;
                // Unity numbers KeyCode.Mouse0 to Mouse6 in a row, so an argument of 0 gives the
                // left button, 1 the right and 2 the middle.
                case "down": Input.Press(KeyCode.Mouse0 + int.Parse(w[1])); break;
                case "release": Input.Release(KeyCode.Mouse0 + int.Parse(w[1])); break;
                case "click": Tap(KeyCode.Mouse0 + int.Parse(w[1])); break;
                case "wheel": Input.Scroll(F(w[1])); break;
                case "frame": Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
                // Time.FrameSeconds is not a Unity member. Frames here have one fixed length, so
                // "wait 0.5" runs 0.5 / FrameSeconds frames, rounded to the nearest whole frame.
                case "wait": Frames((int)Math.Round(F(w[1]) / Time.FrameSeconds)); break;
                case "aim": Aim(rest); break;
                case "weather": Game.instance.m_weather = w[1]; break;
                case "yes": ((YesNoPopup)UnifiedPopup.Top()).m_yes(); break;
                case "no": ((YesNoPopup)UnifiedPopup.Top()).m_no(); break;
                case "type": ((TextEntryPopup)UnifiedPopup.Top()).m_field.Type(rest); break;
                case "set": Set(rest); break;
                case "show": Show(w[1], w.Length > 2 ? w[2] : null); break;
                default: Print("[host] unknown command: " + line); break;
            }
        }

        // ---- pointer places ------------------------------------------------------------------

        private static Vector2 Centre(Component c) => ((RectTransform)c.transform).WorldRect().center;

        private static Vector2 At(string[] w)
        {
            InventoryGui gui = InventoryGui.instance;
            BuildUi ui = Hud.instance.m_buildUi;
            switch (w[1])
            {
                case "inv": return World.SlotCentre(gui.m_playerGrid, int.Parse(w[2]), int.Parse(w[3]));
                case "chest": return World.SlotCentre(gui.m_containerGrid, int.Parse(w[2]), int.Parse(w[3]));
                case "tab": return Centre(ui.m_tabHandler.m_tabs[int.Parse(w[2])].m_button);
                case "tag": return Centre(ui.m_tagButtons[int.Parse(w[2])]);
                case "piece": return Centre(ui.m_pieceButtons[int.Parse(w[2])]);
                case "menu": return new Vector2(1200f, 775f);
                case "trash":
                    Transform trash = ui.m_tagButtons.Select(b => b.transform.Find("QuarizaListOverlay/Trash")).FirstOrDefault(t => t != null && t.gameObject.activeInHierarchy);
                    return trash != null ? Centre(trash) : throw new InvalidOperationException("no trash icon is shown");
                default: return new Vector2(1850f, 50f);
            }
        }

        private static void Aim(string name)
        {
            GameObject target = World.Named.TryGetValue(name, out GameObject g) && g != null ? g : GameObject.Find(name);
            Transform cam = GameCamera.instance.transform;
            Vector3 at = target.GetComponent<Collider>() is Collider c ? c.bounds.center : target.transform.position;
            cam.rotation = Quaternion.LookRotation(at - cam.position);
        }

        // ---- settings ------------------------------------------------------------------------

        private ConfigFile Config()
        {
            var plugin = _manager.GetComponent<BaseUnityPlugin>();
            return (ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(plugin);
        }

        private void Set(string text)
        {
            int slash = text.IndexOf('/'), eq = text.IndexOf('=');
            var def = new ConfigDefinition(text.Substring(0, slash).Trim(), text.Substring(slash + 1, eq - slash - 1).Trim());
            ConfigEntryBase entry = Config()[def];
            entry.SetSerializedValue(text.Substring(eq + 1).Trim());
            Print("[config] " + def.Section + "/" + def.Key + " = " + entry.GetSerializedValue());
        }

        private static object Tag(ConfigEntryBase e, string field)
        {
            object tag = e.Description?.Tags?.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
            return tag?.GetType().GetField(field)?.GetValue(tag);
        }

        private void ShowConfig()
        {
            ConfigFile cfg = Config();
            var entries = cfg.Keys.Select(k => cfg[k]).Where(e => !(Tag(e, "Browsable") is bool b && !b))
                .OrderByDescending(e => Tag(e, "Order") as int? ?? 0).ToList();
            foreach (string section in entries.Select(e => e.Definition.Section).Distinct())
            {
                Print("[config] [" + section + "]");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                    Print("[config]   " + e.Definition.Key + " = " + e.GetSerializedValue() + " (order " + (Tag(e, "Order") as int? ?? 0) + ")");
            }
        }

        // ---- dumps ---------------------------------------------------------------------------

        private void Show(string what, string arg)
        {
            switch (what)
            {
                case "config": ShowConfig(); break;
                case "inv": ShowGrid("inv", InventoryGui.instance.m_playerGrid); break;
                case "chest": ShowGrid("chest", InventoryGui.instance.IsContainerOpen() ? InventoryGui.instance.m_containerGrid : null); break;
                case "build": ShowBuild(); break;
                case "world": ShowWorld(); break;
                case "ghost": ShowGhost(); break;
                case "effects": ShowEffects(); break;
                case "icon": WriteIcon(arg); break;
                case "patches": ShowPatches(); break;
                default: Print("[host] nothing to show: " + what); break;
            }
        }

        private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);
        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGBA(c);

        private static void ShowGrid(string tag, InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            Print("[" + tag + "] open=" + InventoryGui.IsVisible() + (grid == null ? " (no chest open)" : ""));
            if (grid == null) return;
            Inventory inv = grid.GetInventory();
            for (int y = 0; y < inv.GetHeight(); y++)
            for (int x = 0; x < inv.GetWidth(); x++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(x, y);
                if (item != null) Print("[" + tag + "] (" + x + "," + y + ") " + Name(item) + " x" + item.m_stack + (item.m_equipped ? " equipped" : ""));
            }
            foreach (Transform element in grid.transform)
            {
                var highlight = element.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name.EndsWith("SlotHighlight"));
                var preview = element.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "MouseStacksPreviewAmount" && t.gameObject.activeSelf);
                if (highlight != null || preview != null)
                    Print("[" + tag + "] highlight " + element.GetComponent<InventoryElement>().Position + (highlight != null ? " color " + Hex(highlight.color) : "") + (preview != null ? " preview " + preview.text : ""));
            }
            if (gui.DragItem() != null) Print("[" + tag + "] carrying " + Name(gui.DragItem()) + " x" + gui.DragAmount());
            Print("[" + tag + "] crafting panel updates " + gui.m_craftingPanelUpdates);
            if (grid.transform.parent.GetComponentInParent<ScrollRect>() is ScrollRect scroll && scroll.content != null)
                Print("[" + tag + "] scroll " + scroll.content.anchoredPosition.y.ToString(CultureInfo.InvariantCulture));
        }

        private static void ShowBuild()
        {
            BuildUi ui = Hud.instance.m_buildUi;
            Player player = Player.m_localPlayer;
            Print("[build] open=" + Hud.IsPieceSelectionVisible() + " tab=" + ui.CurrentList() + " tag=" + ui.CurrentTag() + " selected=" + (player.GetSelectedPiece()?.name ?? "none") + " highlight=" + (ui.m_selectedPiece ?? "none"));
            foreach (BuildUiTagButton b in new[] { ui.m_showAllTagsButton }.Concat(ui.m_tagButtons))
            {
                if (!b.gameObject.activeSelf) continue;
                var pin = b.transform.Find("QuarizaPinHighlight")?.GetComponent<Image>();
                var overlay = b.transform.Find("QuarizaListOverlay");
                var label = overlay?.Find("Clip/Label") as RectTransform;
                var trash = overlay?.Find("Trash");
                var selected = b.m_toggledOnObject.GetComponent<Image>();
                Print("[build] tag " + b.m_tagId + " '" + b.m_textMeshes[0].text + "' pin=" + (pin != null && pin.enabled ? Hex(pin.color) : "none")
                    + " selected=" + (b.m_toggledOnObject.activeSelf ? Hex(selected.color) : "no")
                    + " overlay=" + (overlay != null && overlay.gameObject.activeSelf ? "shown label=" + (label != null ? ((RectTransform)label).anchoredPosition.x.ToString("F1", CultureInfo.InvariantCulture) + " '" + label.GetComponent<TMP_Text>().text + "'" : "none")
                        + " trash=" + (trash != null && trash.gameObject.activeSelf ? ((RectTransform)trash).WorldRect().ToString() : "none") + " clip to " + ((RectTransform)overlay.Find("Clip")).WorldRect().xMax.ToString("F1", CultureInfo.InvariantCulture) : "hidden")
                    + " text=" + (b.m_textMeshes[0].enabled ? "shown" : "hidden"));
            }
            var grid = ui.m_pieceButtonsContainer.GetComponent<GridLayoutGroup>();
            Print("[build] grid cell " + grid.cellSize.x.ToString(CultureInfo.InvariantCulture) + " spacing " + grid.spacing.x.ToString(CultureInfo.InvariantCulture) + " columns " + grid.constraintCount + " scroll " + ui.m_pieceButtonsContainer.anchoredPosition.y.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < ui.m_pieceButtons.Count; i++)
            {
                BuildUiPieceButton p = ui.m_pieceButtons[i];
                Print("[build] piece " + i + " " + p.Piece.name + " arrow " + p.m_upgradeArrow.rectTransform.sizeDelta.x.ToString(CultureInfo.InvariantCulture) + " at " + p.m_upgradeArrow.rectTransform.anchoredPosition
                    + " star " + p.m_favoriteStar.rectTransform.sizeDelta.x.ToString(CultureInfo.InvariantCulture) + " at " + p.m_favoriteStar.rectTransform.anchoredPosition);
            }
            foreach (PopupBase popup in new[] { UnifiedPopup.Top() }.Where(p => p != null))
                Print("[build] popup '" + popup.m_header + "'" + (popup is TextEntryPopup t ? " text '" + t.m_field.text + "' limit " + t.m_field.characterLimit : ""));
        }

        private static void ShowWorld()
        {
            Player player = Player.m_localPlayer;
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.isActiveAndEnabled))
            {
                WearNTear wear = piece.GetComponent<WearNTear>();
                ZNetView view = piece.GetComponent<ZNetView>();
                string zdo = view == null ? "" : string.Join(" ", view.GetZDO().Ints.Select(kv => kv.Key + "=" + kv.Value));
                Print("[world] " + piece.name + " at " + piece.transform.position + (wear != null ? " health " + Math.Round(wear.GetHealthPercentage() * 100f) + "% look " + wear.ShownLook() : "") + (zdo.Length > 0 ? " zdo " + zdo : "") + (piece == player.GetHoveringPiece() ? " hovered" : ""));
                foreach (Container c in piece.GetComponentsInChildren<Container>())
                    Print("[world]   " + c.name + ": " + string.Join(", ", c.GetInventory().GetAllItems().Select(i => Name(i) + " x" + i.m_stack)));
            }
            foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None)) Print("[world] " + s.name + " holds " + (s.m_item != null ? Localization.instance.Localize(s.m_item) : "nothing"));
            foreach (ArmorStand s in UnityEngine.Object.FindObjectsByType<ArmorStand>(FindObjectsSortMode.None)) Print("[world] " + s.name + " holds " + (s.m_item != null ? Localization.instance.Localize(s.m_item) : "nothing"));
            ItemDrop.ItemData right = player.GetRightItem();
            Print("[world] in hand " + (right != null ? Name(right) : "nothing"));
            Print("[world] weather " + Game.instance.m_weather + ", snow damage " + Game.instance.m_snowDamage.ToString(CultureInfo.InvariantCulture));
            foreach (string d in ItemDrop.s_dropped) Print("[world] dropped " + Localization.instance.Localize(d));
        }

        private static void ShowGhost()
        {
            Player player = Player.m_localPlayer;
            GameObject ghost = player.GetPlacementGhost();
            if (ghost == null) { Print("[ghost] none"); return; }
            WearNTear wear = ghost.GetComponentInChildren<WearNTear>(true);
            Print("[ghost] " + ghost.name + " look " + (wear != null ? wear.ShownLook() : "none") + " rotation " + player.GetGhostRotation().ToString(CultureInfo.InvariantCulture));
            if (wear == null) return;
            foreach (GameObject look in new[] { wear.m_new, wear.m_worn, wear.m_broken }.Distinct().Where(l => l != null))
                Print("[ghost]   " + look.name + " active=" + look.activeSelf + " layer=" + LayerMask.Names[look.layer]
                    + " parts=" + string.Join(",", look.GetComponentsInChildren<Component>(true).Where(c => !(c is Transform)).Select(c => c.GetType().Name + (c is Collider col && !col.enabled ? "(off)" : c is Behaviour b && !b.enabled ? "(off)" : "")))
                    + " shadows=" + look.GetComponent<Renderer>()?.shadowCastingMode);
        }

        private static void ShowEffects()
        {
            foreach (GameObject go in EffectList.s_made)
            {
                ZSFX sfx = go != null ? go.GetComponent<ZSFX>() : null;
                Print("[effects] " + (go != null ? go.name : "?") + (sfx != null ? " volume " + (sfx.m_volume * sfx.GetVolumeModifier()).ToString("F2", CultureInfo.InvariantCulture) : ""));
            }
            if (EffectList.s_made.Count == 0) Print("[effects] none");
            // Each "show effects" clears the list, so the next one lists only effects made since
            // then.
            EffectList.s_made.Clear();
        }

        private static void ShowPatches()
        {
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + "." + m.Name))
            {
                Patches info = Harmony.GetPatchInfo(m);
                if (info.Owners.Count > 0) Print("[patches] " + m.DeclaringType.Name + "." + m.Name + " by " + string.Join(", ", info.Owners.OrderBy(o => o)));
            }
        }

        // ---- the delete icon as a PNG -------------------------------------------------------

        private static void WriteIcon(string file)
        {
            Image icon = Hud.instance.m_buildUi.m_tagButtons.Select(b => b.transform.Find("QuarizaListOverlay/Trash/Icon")).Where(t => t != null)
                .Select(t => t.GetComponent<Image>()).FirstOrDefault();
            Texture2D tex = icon?.sprite?.texture ?? throw new InvalidOperationException("no delete icon has been made");
            Color32[] px = tex.GetPixels32();
            var raw = new MemoryStream();
            // Rows are written starting from the texture's last row, because Unity pixel arrays
            // start at the bottom row and a PNG starts at the top.
            for (int y = tex.height - 1; y >= 0; y--)
            {
                // Each PNG scanline opens with its filter type; 0 means the row is stored
                // unfiltered.
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++) { Color32 c = px[y * tex.width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var z = new MemoryStream();
            // ZLibStream adds the zlib header and Adler-32 check that PNG image data must carry.
            // Passing true keeps z open after this block flushes and closes the compressor.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            using var png = File.Create(file);
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new List<byte>();
            // Bit depth 8 and colour type 6 (RGBA), followed by compression, filter and interlace
            // methods, each 0.
            ihdr.AddRange(BigEndian(tex.width)); ihdr.AddRange(BigEndian(tex.height)); ihdr.AddRange(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            Print("[icon] wrote " + file + " " + tex.width + "x" + tex.height);
        }

        private static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(BigEndian(data.Length));
            s.Write(head);
            s.Write(data);
            // This is the standard CRC-32 that PNG uses: reversed polynomial 0xEDB88320, starting
            // from all ones and inverted at the end. It covers the chunk type and data but not the
            // length.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian((int)~crc));
        }
    }
}
