/*
 * Event handlers that keep the editor's waveform, fixture list and timeline in step with its
 * preview model and with window and timeline events. Two property-change handlers each react to
 * one property name and ignore all others: Scale drives the waveform's horizontal density and
 * SelectedTrack reloads the fixture selection. Replacing the working draft clears the waveform,
 * and finishing a timeline drag ends panning.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Clipboard = System.Windows.Clipboard;
using CornerRadius = System.Windows.CornerRadius;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;

namespace SoundBoard.App.Views;

public partial class DmxEditorWindow : Window
{
    /// <summary>
    /// Model read by the handlers below for its Scale and SelectedTrack values.
    /// </summary>
    public DmxEditorPreview Preview { get; }

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DmxEditorPreview.Scale))
        {
            // Base density is 40 pixels per second at scale 1, so a Scale of 1.5 gives 60 and a
            // Scale of 0.5 gives 20.
            ReferenceWaveform.PixelsPerSecond = 40 * Preview.Scale;
        }
    }

    /// <summary>
    /// Clears the waveform so it does not stay on screen for a draft that has been replaced.
    /// </summary>
    private void Model_WorkingDraftReplaced(object? sender, EventArgs e) => ClearWaveform();

    private void Model_PropertyChanged_Selection(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DmxEditorPreview.SelectedTrack))
        {
            LoadFixtureSelection();
        }
    }

    /// <summary>
    /// Profiles are loaded on the window's Loaded event rather than earlier.
    /// </summary>
    private void Editor_Loaded(object sender, RoutedEventArgs e)
    {
        LoadProfiles();
    }

    private void Timeline_DragCompleted(object? sender, EventArgs e)
    {
        EndTimelinePan();
    }

    /// <summary>
    /// Only stores the segment; nothing else is updated here.
    /// </summary>
    private void SetKeyframeLiveState(DmxTimelineSegment state)
    {
        _keyframeLiveState = state;
    }
}
