// Plain stand-in for Vintage Story: the client API (input, GUI, perception effects, network). Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate void ChatLineDelegate(int groupId, ref string message, ref EnumHandling handled);
    public delegate void EntityActionDelegate(EnumEntityAction action, bool on, ref EnumHandling handled);

    public enum EnumCameraMode { FirstPerson, Overhead }
    public enum EnumDialogArea { CenterTop }
    public enum EnumMouseButton { None, Right }
    public enum EnumTextOrientation { Center }
    public enum GlKeys { LShift = 1, RShift, LControl, RControl, LAlt, RAlt, E = 20, G = 22, M = 28 }
    public enum HotkeyType { CharacterControls, GUIOrOtherControls }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientNetworkAPI Network { get; }
        IClientWorldAccessor World { get; }
        IClientEventAPI Event { get; }
        IInputAPI Input { get; }
        IClientRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        long InWorldEllapsedMilliseconds { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public interface IClientWorldAccessor : IWorldAccessor { IClientPlayer Player { get; } }

    public interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
        EntitySelection CurrentEntitySelection { get; }
    }

    public interface IClientEventAPI
    {
        event ChatLineDelegate OnSendChatMessage;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
    }

    public interface IClientNetworkAPI { IClientNetworkChannel GetChannel(string name); }

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientRenderAPI
    {
        DefaultShaderUniforms ShaderUniforms { get; }
        PerceptionEffects PerceptionEffects { get; }
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }

    public interface IInputAPI
    {
        bool[] KeyboardKeyState { get; }
        MouseButtonState MouseButton { get; }
        event EntityActionDelegate InWorldAction;
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }

    public class MouseButtonState { public bool Right; }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Shift, Alt;
    }

    public class HotKey
    {
        public string Code, Name;
        public KeyCombination CurrentMapping;
        public ActionConsumable<KeyCombination> Handler;
    }

    public class DefaultShaderUniforms
    {
        public float DamageVignetting { get; set; }
        public float DamageVignettingSide { get; set; }
        public float ExtraSepia { get; set; }
    }

    public class PerceptionEffect
    {
        protected ICoreClientAPI capi;
        public PerceptionEffect(ICoreClientAPI capi) { this.capi = capi; }
        public virtual void OnBeforeGameRender(float dt) { }
    }

    // The game's own camera shake after damage; counts the frames it moved the camera.
    public class DamagedPerceptionEffect : PerceptionEffect
    {
        public int MotionFrames;
        public DamagedPerceptionEffect(ICoreClientAPI capi) : base(capi) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMotionEffects(float dt) => MotionFrames++;
    }

    public class PerceptionEffects
    {
        public readonly Dictionary<string, PerceptionEffect> Registered = new Dictionary<string, PerceptionEffect>();
        public readonly HashSet<string> Active = new HashSet<string>();
        public void RegisterPerceptionEffect(PerceptionEffect effect, string effectCode) => Registered[effectCode] = effect;
        /// <summary>
        /// The intensity argument is ignored and only the on or off state is kept, unlike the game,
        /// which passes the intensity on to the effect.
        /// </summary>
        public void TriggerEffect(string effectCode, float intensity, bool on = true) { if (on) Active.Add(effectCode); else Active.Remove(effectCode); }
        public void OnBeforeGameRender(float dt) { foreach (string code in Active) Registered[code].OnBeforeGameRender(dt); }
    }

    public class WorldInteraction
    {
        public string ActionLangCode { get; set; }
        public EnumMouseButton MouseButton { get; set; }
        public string HotKeyCode { get; set; }
        public string[] HotKeyCodes { get; set; }
        public ItemStack[] Itemstacks { get; set; }
    }

    public class CairoFont
    {
        public static CairoFont WhiteMediumText() => new CairoFont();
        /// <summary>
        /// The orientation is dropped in this stub, unlike the game's CairoFont, which keeps it for
        /// drawing.
        /// </summary>
        public CairoFont WithOrientation(EnumTextOrientation orientation) => this;
        /// <summary>
        /// The stroke color and width are not stored here, whereas the game's font keeps them.
        /// </summary>
        public CairoFont WithStroke(double[] color, double width) => this;
    }

    public class ElementBounds
    {
        /// <summary>
        /// Fixed ignores all four of its arguments and returns blank bounds in this stub, while the
        /// game's ElementBounds.Fixed keeps the given position and size.
        /// </summary>
        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds();
        /// <summary>
        /// The alignment area is ignored here, whereas the game's WithAlignment sets it on the
        /// bounds.
        /// </summary>
        public ElementBounds WithAlignment(EnumDialogArea area) => this;
    }

    // Keeps its text elements by key; prints the dialog's texts while it is open and a text changes.
    public class GuiComposer
    {
        private readonly Action<string> print;
        public readonly Dictionary<string, GuiElementDynamicText> Elements = new Dictionary<string, GuiElementDynamicText>();
        public GuiDialog Dialog;
        public GuiComposer(Action<string> print) { this.print = print; }

        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key)
        {
            Elements[key] = new GuiElementDynamicText(this, text);
            return this;
        }

        public GuiComposer AddRichtext(string text, CairoFont font, ElementBounds bounds, string key) => AddDynamicText(text, font, bounds, key);
        /// <summary>
        /// Compose does no work in this stub, while the game's composer lays out and renders its
        /// elements here.
        /// </summary>
        public GuiComposer Compose() => this;
        public GuiElementDynamicText GetDynamicText(string key) => Elements.TryGetValue(key, out var text) ? text : null;
        public string Text => string.Join(" | ", Elements.Values.Select(e => e.Text));
        public void Print() { if (Dialog?.IsOpened() == true) print("HUD: " + Text); }
    }

    public class GuiElementDynamicText
    {
        private readonly GuiComposer composer;
        public string Text;
        public GuiElementDynamicText(GuiComposer composer, string text) { this.composer = composer; Text = text; }
        public void SetNewText(string text, bool autoHeight = false)
        {
            if (text == Text) return;
            Text = text;
            composer.Print();
        }
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        private GuiComposer composer;
        public GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public GuiComposer SingleComposer { get => composer; set { composer = value; if (value != null) value.Dialog = this; } }
        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool Focusable => true;
        public virtual double DrawOrder => 0.1;
        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        public virtual bool TryOpen()
        {
            if (IsOpened()) return false;
            capi.Gui.OpenedGuis.Add(this);
            composer?.Print();
            return true;
        }

        public virtual bool TryClose() => capi.Gui.OpenedGuis.Remove(this);
    }

    public abstract class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }
    }
}
