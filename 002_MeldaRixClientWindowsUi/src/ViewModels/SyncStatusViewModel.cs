/*
 * Reports whether sync downloads are in progress and whether the sync queue is paused, for display
 * in the UI. The constructor subscribes to the app's login and logout events: login calls Load,
 * which attaches to the transfer message aggregator and the sync transfer queue, and logout calls
 * Reset, which detaches from them and zeroes the counters. Each batch of aggregated transfer
 * messages adjusts a running total of items and a count of completed items, and IsSyncing is
 * derived from the two. IsPaused tracks the running flag sent by the sync queue.
 */
using System;
using System.Collections.Immutable;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels;

public class SyncStatusViewModel : SFViewModelBase
{
    private readonly ITransferMessageAggregator transferMessageAggregator;
    private readonly ISfWindowsApp currentApp;
    private readonly ISyncTransferQueue syncTransferQueue;

    /// <summary>
    /// Running counts for the current burst of sync downloads. Both return to zero whenever they
    /// become equal.
    /// </summary>
    private long _itemsCompleted;
    private long _totalItems;
    private bool _isSyncing;
    private bool _isPaused;

    public SyncStatusViewModel(IAppService appService,
        IMessenger messenger,
        IUIDispatcherService dispatcherService,
        ITransferMessageAggregator transferMessageAggregator,
        ISfWindowsApp currentApp,
        ISyncTransferQueue syncTransferQueue,
        IIdentityService identityService)
        : base(appService, messenger, dispatcherService, identityService)
    {
        this.transferMessageAggregator = transferMessageAggregator;
        this.currentApp = currentApp;
        this.syncTransferQueue = syncTransferQueue;

        // These subscriptions are never removed, so the view model keeps reacting to later logins
        // after a Reset.
        this.currentApp.LoginFinished += CurrentApp_LoginFinished;
        this.currentApp.LogoutFinished += CurrentApp_LogoutFinished;
    }

    public long ItemsCompleted
    {
        get => _itemsCompleted;
        private set
        {
            if(_itemsCompleted != value)
            {
                _itemsCompleted = value;
                OnPropertyChanged(nameof(ItemsCompleted));
            }
        }
    }

    public long TotalItems
    {
        get => _totalItems;
        private set
        {
            if(_totalItems != value)
            {
                _totalItems = value;
                OnPropertyChanged(nameof(TotalItems));
            }
        }
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if(_isSyncing != value)
            {
                _isSyncing = value;
                OnPropertyChanged(nameof(IsSyncing));
            }
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if(_isPaused != value)
            {
                _isPaused = value;
                OnPropertyChanged(nameof(IsPaused));
            }
        }
    }

    /// <summary>
    /// Unsubscribes from the transfer and queue events and clears IsLoaded, so the next Load
    /// attaches again from a clean state.
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        ItemsCompleted = 0;
        TotalItems = 0;
        transferMessageAggregator.AggregationAvailable -= HandleTransferMessageAggration;
        syncTransferQueue.SyncStatusChanged -= SyncTransferQueue_SyncStatusChanged;
        IsLoaded = false;
    }

    /// <summary>
    /// The IsLoaded guard makes repeated logins a no-op until a Reset has run.
    /// </summary>
    public void Load()
    {
        if (IsLoaded) return;

        // Removing the handler before adding it means the handler is attached exactly once, even
        // if an earlier subscription was left in place.
        transferMessageAggregator.AggregationAvailable -= HandleTransferMessageAggration;
        transferMessageAggregator.AggregationAvailable += HandleTransferMessageAggration;

        syncTransferQueue.SyncStatusChanged -= SyncTransferQueue_SyncStatusChanged;
        syncTransferQueue.SyncStatusChanged += SyncTransferQueue_SyncStatusChanged;

        IsLoaded = true;
    }

    /// <summary>
    /// Load runs through the dispatcher so that subscribing and setting IsLoaded happen on the UI
    /// thread.
    /// </summary>
    private void CurrentApp_LoginFinished(object? sender, bool e)
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            Load();
        });
    }

    private void CurrentApp_LogoutFinished(object? sender, EventArgs e)
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            Reset();
        });
    }

    private void HandleTransferMessageAggration(object? sender, TransferMessageAggregationEventArgs e)
    {
        HandleTransferStatusMessageBatch(e.Items);
    }

    /// <summary>
    /// Only SyncDownload messages are counted. Init adds to the total, Complete adds to the
    /// completed count, and Removed or Failed take an item back out of the total.
    /// </summary>
    private void HandleTransferStatusMessageBatch(ImmutableArray<TransferStatusMessage> messageBatch)
    {
        var isSyncMessageReceived = false;
        foreach (var message in messageBatch)
        {
            if (message.TransferType == TransferType.SyncDownload)
            {
                isSyncMessageReceived = true;
                if (message.TransferStatus == TransferStatus.Init)
                {
                    TotalItems++;
                }
                else if (message.TransferStatus == TransferStatus.Complete)
                {
                    ItemsCompleted++;
                }
                else if (message.TransferStatus == TransferStatus.Removed
                    || message.TransferStatus == TransferStatus.Failed)
                {
                    TotalItems--;
                }
                // Checked after every sync message. For example, 3 Init and 2 Complete leave 3 and
                // 2, so sync is shown as running; a following Failed makes both counts 2, and both
                // are then reset to 0.
                if (ItemsCompleted == TotalItems)
                {
                    ItemsCompleted = 0;
                    TotalItems = 0;
                }
            }
        }
        // A batch with no sync messages leaves IsSyncing as it was.
        if (isSyncMessageReceived)
        {
            // The counters are read when the dispatched callback runs, so IsSyncing reflects their
            // values at that time, not the moment the batch ended.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsSyncing = TotalItems - ItemsCompleted > 0;
            });
        }
    }

    /// <summary>
    /// The queue reports whether sync is running, and paused is shown as the opposite of that flag.
    /// </summary>
    private void SyncTransferQueue_SyncStatusChanged(object? sender, bool isSyncRunning)
    {
        DispatcherService.CheckBeginInvokeOnUI(() =>
        {
            IsPaused = !isSyncRunning;
        });
    }

}
