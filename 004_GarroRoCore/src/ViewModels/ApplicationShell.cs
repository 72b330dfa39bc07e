/*
 * Defines list loading states and the shell's starting, sign-in and main modes.
 */
using GarroRo.Core.Domain;
using GarroRo.Core.Subscriptions;
using GarroRo.Core.Services;

namespace GarroRo.Core.ViewModels;

public enum ListState { Loading, Ready, Empty, Error }
public enum ShellMode { Starting, SignIn, Main }
