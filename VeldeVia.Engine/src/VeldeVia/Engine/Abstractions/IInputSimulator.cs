/*
 * An input contract: it applies input event DTOs one at a time and takes a monitor device name.
 */
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Abstractions;

public interface IInputSimulator
{
    void ProcessInputEvent(InputEventDto inputEvent);

    void SetMonitor(string deviceName);
}
