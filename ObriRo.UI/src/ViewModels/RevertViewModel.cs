/*
 * Runs a migration revert on a worker thread through a manager passed in by the caller, then
 * navigates to a result screen. OnEnter starts Revert without awaiting it. RunRevertOperation
 * sends a start event, turns any exception into UnrecoverableError and sends an outcome event.
 * Revert then maps the result to a success or failure ResultViewModel, and each one's only button
 * shuts down the application.
 */
using NLog;
using System;
using System.Threading.Tasks;
using ObriRo.Analytics;
using ObriRo.Enums;
using ObriRo.Helpers;
using ObriRo.Managers;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal class RevertViewModel : ExecutingViewModel
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The manager comes from the constructor rather than being created here, so the revert runs
    /// against the instance the caller holds.
    /// </summary>
    private ZenritoMigrationManager mMigrationManager;
    
    internal RevertViewModel(NavigationStore navigationStore, ZenritoMigrationManager migrationManager):
        base(navigationStore)
    {
        mMigrationManager = migrationManager;
    }
    public override void OnEnter()
    {
        Revert();
    }
    /// <summary>
    /// async void: the OnEnter caller cannot await it. RunRevertOperation already catches revert
    /// exceptions, but an exception thrown after that point is not observed by OnEnter.
    /// </summary>
    private async void Revert()
    {
        
        RevertResult revertResult = await RunRevertOperation();
        var sourceProduct = UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType);
        // RevertedChangesUnknownError is the only value treated as a successful restore, which
        // matches the RollbackSucceeded check in RunRevertOperation. Any value other than these
        // two throws.
        ResultViewModel resultViewModel = revertResult switch
        {
            RevertResult.RevertedChangesUnknownError => new ResultViewModel(
                m_navigationStore,
                true,
                "Restore Succeeded",
                $"{sourceProduct} restored successfully",
                new ButtonControl(
                new RelayCommand(
                    obj =>
                    {
                    // Close ends the whole application instead of returning to an earlier screen.
                    System.Windows.Application.Current.Shutdown();
                    }),
                "Close")),
            RevertResult.UnrecoverableError => new ResultViewModel(
                m_navigationStore,
                false,
                "Restore Failed",
                $"Unable to restore {sourceProduct}. Contact support",
                new ButtonControl(
                    new RelayCommand(
                        obj =>
                        {
                            System.Windows.Application.Current.Shutdown();
                        }),
                    "Close")),
            _ => throw new ArgumentOutOfRangeException(nameof(revertResult))
        };
        m_navigationStore.Navigate(resultViewModel);
    }

    private async Task<RevertResult> RunRevertOperation()
    {
        // Runs the revert on a worker thread so the UI stays responsive. Exceptions become
        // RevertResult.UnrecoverableError, and exactly one success or failure analytics event follows.
        return await Task.Factory.StartNew(() =>
        {
            AnalyticsSender.Send("RollbackStarted");
            RevertResult revertResult;
            try
            {
                revertResult = mMigrationManager.RevertMigration();
            }
            catch (Exception ex)
            {
                revertResult = RevertResult.UnrecoverableError;
                s_logger.Error(ex, "Restore operation failed");
            }
            // Every other result sends RollbackFailed, including the UnrecoverableError set by the
            // catch block. For example, a thrown exception logs the error first and then sends
            // RollbackFailed.
            AnalyticsSender.Send(revertResult == RevertResult.RevertedChangesUnknownError ? "RollbackSucceeded" : "RollbackFailed");
            return revertResult;
        });
    }

}
