using Silver.Application;
using Silver.BusinessEntities;
using Silver.Extentions;
using Silver.Models.Actions;
using Silver.Security;
using System.Threading.Tasks;
using Silver.Models.Validations;
using System;

namespace Silver.Services;

/// <summary>
/// Contract for running a user action against a business entity. The host supplies UI hooks through
/// the settable callbacks. The confirm, input and download hooks each receive a
/// TaskCompletionSource&lt;bool&gt; that the hook completes to report its outcome.
/// </summary>
public interface IActionHandlerNew
{
    /// <summary>
    /// Invokes on confirming an action.
    /// </summary>
    Action<AlertAction, TaskCompletionSource<bool>> OnConfirmRequest { get; set; }

    /// <summary>
    /// Invokes on inputting for an action.
    /// </summary>
    Action<InputAction, TaskCompletionSource<bool>> OnInputRequest { get; set; }

    /// <summary>
    /// Invokes on refreshing the solution.
    /// </summary>
    Action OnRefreshRequest { get; set; }

    /// <summary>
    /// Invokes on beginning/ending the processing of an action.
    /// </summary>
    Action<bool, string> OnLoading { get; set; }

    /// <summary>
    /// Invokes on downloading a file.
    /// </summary>
    Action<string, byte[], TaskCompletionSource<bool>> OnDownloadFile { get; set; }
    
    /// <summary>
    /// Invokes the given action targeting the given business entity.
    /// </summary>
    Task RunUserAction(SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity);
}
