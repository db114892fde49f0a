/*
 * WiFi radio: on/off state and its change event, interface presence, turning WiFi on, and
 * registering for notifications.
 */
using System;

namespace MELRAVAN.Common.Platform
{
    public interface IWifiRadio
    {
        event EventHandler RadioStateChanged;

        bool IsRadioOn();
        bool HasInterface();
        void TurnOnWifi();
        void RegisterNotification();
    }
}
