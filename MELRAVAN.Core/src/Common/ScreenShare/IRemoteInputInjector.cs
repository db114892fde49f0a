using System;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>逐事件 drop 通知来源。</summary>
internal interface IRemoteInputDropSource
{
    /// <summary>
    /// Raised once for each input event the injector drops rather than injects.
    /// </summary>
    event EventHandler<PerEventDropEventArgs> PerEventDrop;
}

/// <summary>
/// 远程控制主机侧的输入注入抽象。
/// 收到观看端的控制事件并规范化之后, 调用这里的注入方法之一;
/// 鼠标/键的按下与抬起分开注入。
/// </summary>
internal interface IRemoteInputInjector : IRemoteInputDropSource, IDisposable
{
    /// <summary>UAC 同意窗口登记表。</summary>
    ConsentWindowRegistry ConsentWindows { get; }

    /// <summary>Injector 当前是否处于 drop 持续态。</summary>
    bool IsDropPersisting { get; }

    /// <summary>drop 持续态进入/退出时触发。</summary>
    event EventHandler<DropPersistenceEventArgs> DropPersistenceChanged;

    /// <summary>
    /// 当前捕获目标是否与本机前台目标一致。
    /// </summary>
    bool IsCaptureOnTargetNow();

    /// <summary>
    /// 观看端启动控制时调用。
    /// </summary>
    void PrepareControlStart();

    /// <summary>
    /// 释放当前按住的全部按键。
    /// </summary>
    void ReleaseHeldKeys();

    /// <summary>
    /// drop 持续态手动复位。
    /// </summary>
    void ResetDropPersistence();

    /// <summary>鼠标移动: normalizedX/Y 为归一化坐标。</summary>
    void DispatchMouseMove(double normalizedX, double normalizedY);

    /// <summary>鼠标按钮按下/抬起: 按下沿 down==true, 抬起沿 down==false。</summary>
    void DispatchMouseButton(string button, bool down, double normalizedX, double normalizedY);

    /// <summary>滚轮: deltaMode 取 <see cref="WheelDeltaMode"/> 之一 (0=像素 / 1=行 / 2=页)。</summary>
    void DispatchWheel(double dx, double dy, int deltaMode, double normalizedX, double normalizedY);

    /// <summary>
    /// 键盘按键按下: code 为物理键, key 为逻辑字符, modifiers 为同时按住的修饰键。
    /// </summary>
    void DispatchKeyDown(string code, string key, KeyboardModifiers modifiers);

    /// <summary>
    /// 键盘按键抬起 (code/key/modifiers 语义见 DispatchKeyDown)。
    /// </summary>
    void DispatchKeyUp(string code, string key, KeyboardModifiers modifiers);
}

/// <summary>
/// Creates one input injector per shared source; check IsRemoteControlSupported before calling
/// Create.
/// </summary>
internal interface IRemoteInputInjectorFactory
{
    bool IsRemoteControlSupported { get; }

    IRemoteInputInjector Create(ScreenShareSource source);
}

/// <summary>
/// Wheel delta units; the values match those DispatchWheel documents, so renumbering breaks
/// deltaMode callers.
/// </summary>
internal static class WheelDeltaMode
{
    public const int Pixel = 0;
    public const int Line = 1;
    public const int Page = 2;
}
