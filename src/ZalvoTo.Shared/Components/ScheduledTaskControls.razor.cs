/*
 * Lets a user review and confirm starting a scheduled task now, cancel its schedule, or remove
 * finished schedules, all through the map state service. Every action runs through ActAsync, which
 * allows one at a time and turns failures into a short error message. A pending review is held by
 * its token and cancelled on the service whenever it is replaced or the component is disposed.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class ScheduledTaskControls:ComponentBase,IDisposable{
    [Parameter]public Guid RootId{get;set;}
    [Inject]AppLanguageService Language{get;set;}=null!;
    [Inject]MindMapStateService Map{get;set;}=null!;
    readonly CancellationTokenSource _life=new();
    ScheduledStartReview? _review;
    string _error="",_notice="";bool _busy,_cancel,_disposed;
    /// <summary>
    /// Picks the Korean text when the language code starts with "ko" in any case, such as "ko-KR".
    /// </summary>
    string T(string en,string ko)=>Language.CurrentCode.StartsWith("ko",StringComparison.OrdinalIgnoreCase)?ko:en;
    string StateLabel(string state)=>state switch{
        "scheduled"=>T("Waiting for the saved time","저장된 시간을 기다리는 중"),
        "needs-review"=>T("Your review is needed before starting","시작 전에 확인이 필요합니다"),
        "cancelled"=>T("Cancelled before starting","시작 전에 취소됨"),
        _=>T("Start recorded — inspect actual work below","시작 등록됨 — 아래 실제 진행 내역을 확인하세요")};
    void CloseReview(){Map.CancelScheduledStartReview(_review?.Token);_review=null;}
    async Task ActAsync(Func<Task> action){
        // Calls made while another action runs, or after disposal, are dropped rather than queued.
        if(_busy||_disposed)return;
        _busy=true;_error="";_notice="";
        try{await action();}
        catch(OperationCanceledException){}
        catch(Exception ex){if(!_disposed)_error=ProductionSpacePolicy.Clip(ex.Message,600);}
        finally{_busy=false;}
    }
    Task ReviewAsync()=>ActAsync(async()=>{
        CloseReview();
        var review=await Map.PrepareScheduledStartNowAsync(RootId,_life.Token);
        // If disposal happened during the await, the new review is cancelled at once, since
        // nothing will hold its token.
        if(_disposed) Map.CancelScheduledStartReview(review.Token);
        else _review=review;
    });
    Task StartNowAsync()=>ActAsync(async()=>{
        if(_review==null)return;
        // The review is cleared before confirming, so a token is confirmed once; a false result
        // becomes the error message.
        var token=_review.Token;_review=null;
        if(!await Map.ConfirmScheduledStartNowAsync(token))throw new InvalidOperationException("This start review is no longer current. Review the Task again.");
    });
    Task CancelAsync()=>ActAsync(async()=>{
        // Does nothing unless _cancel is set, and resets it only after the cancel succeeds.
        if(!_cancel)return;
        CloseReview();
        await Map.CancelScheduledTaskAsync(RootId);
        _cancel=false;_notice=T("Schedule cancelled. No new request was sent.","예약을 취소했습니다. 새 요청은 보내지 않았습니다.");
    });
    Task RetireAsync()=>ActAsync(async()=>{
        var n=await Map.RemoveFinishedSchedulesAsync(_life.Token);
        if(!_disposed)_notice=T($"Removed {n} finished wake-up entries. Task files were kept.",$"끝난 예약 {n}개의 실행 대기 항목을 정리했습니다. Task 파일은 유지했습니다.");
    });
    /// <summary>
    /// Setting _disposed first stops pending actions from storing results after the token is
    /// cancelled.
    /// </summary>
    public void Dispose(){_disposed=true;CloseReview();_life.Cancel();_life.Dispose();}
}
