/*
 * Renders the execution-check panel as a hand-built Blazor render tree, showing the Canvas title
 * and root folder, a button that asks the Bridge to diagnose how code runs for that Canvas, and
 * then the result with a state for each named check. The fields _busy, _error, _result and _check
 * are shared between rendering and Check. Check creates a cancellation source with a 55-second
 * timeout, and Close and Dispose cancel it. Every visible string goes through T, which picks
 * Korean or English from the current language code.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;
public class CanvasExecutionCheckPanel:ComponentBase,IDisposable
{
 /// <summary>
 /// _check is non-null only while a check is running. An empty _error means no error paragraph is
 /// rendered.
 /// </summary>
 private bool _busy;private bool _disposed;private string _error="";private CanvasExecutionDiagnostic? _result;private CancellationTokenSource? _check;
 [Inject]private AppLanguageService Language{get;set;}=null!;[Parameter][EditorRequired]public CanvasWorkspaceInfo Canvas{get;set;}=new();[Parameter][EditorRequired]public ICanvasExecutionDiagnostics Bridge{get;set;}=null!;[Parameter]public EventCallback OnClose{get;set;}
 protected override void BuildRenderTree(RenderTreeBuilder builder)
 {
  // Click and pointer-down events are stopped here, so interactions inside the panel do not bubble
  // to handlers on ancestor elements.
  builder.OpenElement(0,"section");builder.AddAttribute(1,"class","canvas-execution-check");builder.AddAttribute(2,"role","dialog");builder.AddAttribute(3,"aria-modal","true");builder.AddAttribute(4,"aria-labelledby","canvas-execution-check-title");builder.AddAttribute(5,"data-canvas-execution-check",Canvas.CanvasId);builder.AddAttribute(6,"data-disable-mindcanvas-hotkeys","true");builder.AddEventStopPropagationAttribute(7,"onclick",true);builder.AddEventStopPropagationAttribute(8,"onpointerdown",true);
  builder.OpenElement(9,"header");builder.OpenElement(10,"div");builder.OpenElement(11,"small");builder.AddContent(12,Canvas.Title);builder.CloseElement();builder.OpenElement(13,"h2");builder.AddAttribute(14,"id","canvas-execution-check-title");builder.AddContent(15,T("Code execution environment","코드 실행 환경"));builder.CloseElement();builder.CloseElement();
  builder.OpenElement(16,"button");builder.AddAttribute(17,"type","button");builder.AddAttribute(18,"aria-label","Close execution check");builder.AddAttribute(19,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Close));builder.AddMarkupContent(20,"×");builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(21,"\n    ");builder.OpenElement(22,"div");builder.AddAttribute(23,"class","check-scroll");
  builder.OpenElement(24,"p");builder.AddAttribute(25,"class","folder");builder.AddContent(26,Canvas.RootPath);builder.CloseElement();
  builder.AddMarkupContent(27,"\n        ");builder.OpenElement(28,"p");builder.AddContent(29,T("Ordinary code runs through Codex with your local account access. It can reach files outside this starting folder. Windows isolation setup is not required.","일반 코드 작업은 Codex를 통해 현재 로그인 계정의 권한으로 실행합니다. 시작 폴더 밖의 파일에도 접근할 수 있으며 Windows 격리 설정은 필요하지 않습니다."));builder.CloseElement();
  // The disabled attribute and the changing label reflect _busy. Check also returns early while
  // _busy, so repeated clicks cannot start a second request.
  builder.AddMarkupContent(30,"\n        ");builder.OpenElement(31,"button");builder.AddAttribute(32,"type","button");builder.AddAttribute(33,"class","run-check");builder.AddAttribute(34,"data-canvas-execution-recheck","true");builder.AddAttribute(35,"disabled",_busy);builder.AddAttribute(36,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,Check));builder.AddContent(37,_busy?T("Reading mode…","실행 방식 확인 중…"):T("Show execution mode","실행 방식 확인"));builder.CloseElement();
  if(_error.Length>0){builder.OpenElement(38,"p");builder.AddAttribute(39,"class","error");builder.AddAttribute(40,"role","alert");builder.AddContent(41,_error);builder.CloseElement();}
  // The field is read once, so the null check and every later use refer to the same result object.
  var result=_result;
  if(result!=null)
  {
   builder.OpenElement(42,"div");builder.AddAttribute(43,"aria-live","polite");builder.AddAttribute(44,"data-canvas-execution-status",result.Status);
   // The "unrestricted" status is tested before Success, so an unrestricted result gets the
   // isolation-not-used heading whatever its Success value is.
   builder.OpenElement(45,"strong");builder.AddContent(46,result.Status=="unrestricted"?T("Isolation is not used","격리를 사용하지 않음"):result.Success?T("Checks passed at this time","현재 검사 통과"):T("Check the desktop version","설치 버전 확인 필요"));builder.CloseElement();
   builder.AddMarkupContent(47,"\n                ");builder.OpenElement(48,"p");builder.AddContent(49,Message(result));builder.CloseElement();
   builder.AddMarkupContent(50,"\n                ");builder.OpenElement(51,"small");builder.AddContent(52,T("Checked","검사 시각"));builder.AddContent(53,": ");builder.AddContent(54,Time(result.CheckedAtUtc));builder.CloseElement();builder.CloseElement();
   // Unrestricted results skip the per-check list, because no isolation checks apply to them.
   if(result.Status!="unrestricted")
   {
    builder.OpenElement(55,"dl");
    // Items follow the order of CheckNames. The raw state string goes into data-state, which the
    // stylesheet below uses to colour the passed, failed and not-checked values.
    foreach(var key in CanvasExecutionDiagnostic.CheckNames){builder.OpenElement(56,"div");builder.AddAttribute(57,"data-canvas-execution-item",key);builder.AddAttribute(58,"data-state",result.Checks[key]);builder.OpenElement(59,"dt");builder.AddContent(60,CheckLabel(key));builder.CloseElement();builder.OpenElement(61,"dd");builder.AddContent(62,StateLabel(result.Checks[key]));builder.CloseElement();builder.CloseElement();}
    builder.CloseElement();
   }
  }
  builder.OpenElement(63,"p");builder.AddAttribute(64,"class","muted");builder.AddContent(65,T("This shows the execution mode only. It does not start or retry a Task. Original request limits, saved work and review decisions remain in place.","실행 방식만 보여주며 Task를 시작하거나 다시 실행하지 않습니다. 기존 요청 한도, 저장된 작업과 확인 절차는 유지됩니다."));builder.CloseElement();
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(66,"\n\n");
  // Every selector is prefixed with .canvas-execution-check, which keeps these rules from
  // affecting other elements on the page.
  builder.AddMarkupContent(67,"<style>\n.canvas-execution-check{position:fixed;z-index:2400;top:100px;right:34px;width:min(480px,calc(100vw - 88px));max-height:calc(100dvh - 175px);background:#f9fafb;color:#24343f;border:1px solid #b9c8d0;border-radius:14px;box-shadow:0 18px 65px #14223738;display:flex;flex-direction:column;font:13px/1.6 system-ui;pointer-events:auto}.canvas-execution-check header{display:flex;align-items:center;justify-content:space-between;padding:15px 18px;border-bottom:1px solid #d5dfe3}.canvas-execution-check h2{margin:0;font-size:18px}.canvas-execution-check .check-scroll{padding:14px 18px;overflow:auto;overscroll-behavior:contain}.canvas-execution-check p{margin:8px 0;overflow-wrap:anywhere}.canvas-execution-check .folder{font-size:12px}.canvas-execution-check .muted{display:block;color:#63737d;font-size:12px}.canvas-execution-check button{background:white;border:1px solid #b3c1ca;border-radius:7px;padding:6px 10px;cursor:pointer;color:inherit}.canvas-execution-check button:disabled{opacity:.5;cursor:default}.canvas-execution-check .run-check{margin:14px 0}.canvas-execution-check dl>div{display:flex;justify-content:space-between;gap:16px;padding:9px 0;border-bottom:1px solid #e1e8eb}.canvas-execution-check dd{margin:0;flex-shrink:0;font-weight:600}.canvas-execution-check [data-state=failed] dd,.canvas-execution-check .error{color:#9a4537}.canvas-execution-check [data-state=passed] dd{color:#386a56}.canvas-execution-check [data-state=not-checked] dd{color:#64717b}\n</style>");
 }
 /// <summary>
 /// A code such as "ko-KR" or "KO" selects the Korean text. Any other code, including an empty one,
 /// selects English.
 /// </summary>
 private string T(string en,string ko)=>Language.CurrentCode.StartsWith("ko",StringComparison.OrdinalIgnoreCase)?ko:en;
 /// <summary>
 /// The message is chosen in this order: unrestricted, then success, then a message that
 /// CanvasExecutionEnvironmentReview recognises from the raw result message, and finally a generic
 /// paused message if none of those apply.
 /// </summary>
 private string Message(CanvasExecutionDiagnostic result)=>
  result.Status=="unrestricted"?T("Commands use normal Codex access; folder isolation was not checked or promised.","일반 Codex 권한으로 명령을 실행합니다. 폴더 격리를 검사하거나 보장하지 않습니다."):result.Success?T("The local program and protection checks passed. No business task was started.","로컬 프로그램 실행과 보호 검사를 통과했습니다. 사업 업무는 시작하지 않았습니다."):CanvasExecutionEnvironmentReview.TryMessage(result.Message,Language.CurrentCode.StartsWith("ko",StringComparison.OrdinalIgnoreCase),out var reviewed)?reviewed:T("Execution is paused because protection could not be verified.","보호 상태를 확인하지 못해 코드 실행을 보류했습니다.");
 /// <summary>
 /// Any key other than the four named ones falls to the default arm and gets the internal-records
 /// label.
 /// </summary>
 private string CheckLabel(string key)=>key switch{"ownCode"=>T("Write inside this Canvas","자기 캔버스에 파일 생성"),"ownBuild"=>T("Build and check a small program","작은 프로그램 제작·검사"),"outsideRead"=>T("Block reads outside the Canvas","캔버스 밖 파일 읽기 차단"),"outsideWrite"=>T("Block changes outside the Canvas","캔버스 밖 파일 변경 차단"),_=>T("Protect internal Canvas records","캔버스 내부 기록 보호")};
 /// <summary>
 /// Any state other than "passed" or "failed", such as "not-checked", is shown as not verified.
 /// </summary>
 private string StateLabel(string state)=>state switch{"passed"=>T("Passed","통과"),"failed"=>T("Needs attention","문제 확인"),_=>T("Not verified","확인 못함")};
 /// <summary>
 /// A value that cannot be parsed is shown exactly as received. A parsed value is converted to the
 /// local time zone first.
 /// </summary>
 private static string Time(string value)=>DateTimeOffset.TryParse(value,out var parsed)?parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"):value;
 private async Task Check()
 {
  // The previous result and error are cleared before the call. Canvas is captured as owner so that
  // a change to the parameter during the await can be detected afterwards.
  if(_busy||_disposed)return;_busy=true;_error="";_result=null;var owner=Canvas;_check=new(TimeSpan.FromSeconds(55));
  // The result is kept only if the component is still alive and Canvas is still the same object.
  // If the Canvas changed, the result is dropped silently. If RequireOwner throws, the general
  // catch below shows an error instead.
  try{var next=await Bridge.CheckCanvasExecutionAsync(owner,false,_check.Token);if(!_disposed&&ReferenceEquals(Canvas,owner)){next.RequireOwner(owner,false);_result=next;}}
  catch(OperationCanceledException){if(!_disposed)_error=T("The local check was stopped. No AI work was requested.","로컬 검사를 중단했습니다. AI 작업은 요청하지 않았습니다.");}
  catch{if(!_disposed)_error=T("The result could not be verified for this Canvas. Check the Workspace and desktop version before trying again.","이 캔버스의 검사 결과를 확인하지 못했습니다. Workspace와 설치 버전을 확인한 뒤 다시 검사하세요.");}
  finally{_check?.Dispose();_check=null;if(!_disposed)_busy=false;}
 }
 /// <summary>
 /// Any running check is cancelled before the parent's close callback runs. Removing the panel is
 /// left to the parent.
 /// </summary>
 private async Task Close(){_check?.Cancel();await OnClose.InvokeAsync();}
 /// <summary>
 /// The flag is set before cancelling, so the cancelled Check sees _disposed and skips its state
 /// updates.
 /// </summary>
 public void Dispose(){_disposed=true;_check?.Cancel();}
}
