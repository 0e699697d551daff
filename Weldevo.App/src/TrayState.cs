/*
 * Declares the five values a tray state can take, starting from Idle.
 */
using System.Windows;

using Weldevo.Core.Pipeline;

namespace Weldevo.App;

public enum TrayState { Idle, Listening, Processing, Error, Paused }
