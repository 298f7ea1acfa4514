// 编辑器脚本：由 ScriptHandler.aspx 填入配置文件与样式
var sConfigFile = "{configfile}", sStyle = "{sStyleName}", sMode = "EDIT", bRemoteDone = false, oSubmitter = null;

function getDoc() { return document.getElementById("ElnoLio_Editor").contentWindow.document; }
// 全屏窗口由编辑器框架打开，内容表单项在其父页面中
function getField() { return (window.opener ? opener.parent : parent).document.getElementById(sContentID); }
function getHTML() { return sMode == "CODE" ? document.getElementById("ElnoLio_Source").value : getDoc().body.innerHTML; }
function saveHTML() { getField().value = getHTML(); }

function setHTML(html) {
	getDoc().body.innerHTML = html;
	document.getElementById("ElnoLio_Source").value = html;
	saveHTML();
}

function setMode(mode) {
	var html = getHTML();
	sMode = mode == "CODE" ? "CODE" : "EDIT";
	setHTML(html);
	document.getElementById("ElnoLio_Source").style.display = sMode == "CODE" ? "" : "none";
	document.getElementById("ElnoLio_Editor").style.display = sMode == "CODE" ? "none" : "";
}

function Init() {
	getDoc().designMode = "on";
	getDoc().addEventListener("input", saveHTML);
	document.getElementById("ElnoLio_Source").addEventListener("input", saveHTML);
	setHTML(getField().value);
	setMode(sInitMode);
	if (sAutoRemote == "1" && !window.opener && getField().form) getField().form.addEventListener("submit", remoteUpload);
}

function format(cmd, value) {
	if (sMode == "CODE") return;
	var win = document.getElementById("ElnoLio_Editor").contentWindow;
	win.focus();
	win.document.execCommand(cmd, false, value || null);
	saveHTML();
}
function insertHTML(html) { format("insertHTML", html); }

// 提交前把远程图片保存到本地，再继续提交
function remoteUpload(e) {
	if (bRemoteDone) return;
	e.preventDefault();
	oSubmitter = e.submitter;
	var form = document.getElementById("ElnoLio_RemoteForm");
	form.ElnoLio_HtmlEditor_UploadText.value = getHTML();
	form.submit();
}
function remoteUploadOK() {
	bRemoteDone = true;
	getField().form.requestSubmit(oSubmitter);
}

function ShowDialog(filename) {
	window.open("HtmlHandler.aspx?filename=" + filename + "&configfile=" + encodeURIComponent(sConfigFile) + "&style=" + encodeURIComponent(sStyle), "ElnoLio_Dialog", "width=640,height=520");
}
function Maximize() { window.open(location.href + "&fullscreen=1", "ElnoLio_FullScreen", "width=" + screen.availWidth + ",height=" + screen.availHeight); }
function Minimize() { opener.setHTML(getHTML()); window.close(); }

// 工具栏按钮的事件：保持编辑区的选区
function BtnMouseOver() {}
function BtnMouseOut() {}
function BtnMouseUp() {}
function BtnMouseDown() { YCancelEvent(); }
function YCancelEvent() { event.preventDefault(); }
