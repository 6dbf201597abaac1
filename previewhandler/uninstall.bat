@echo off
rem Undoes install.bat (run as administrator), then removes the per-user integration.
setlocal
set CLSID={7A4C1B2E-8D3F-4B9A-9E5C-0F1A2B3C4D5E}
cd /d "%~dp0"
reg delete "HKLM\Software\Microsoft\Windows\CurrentVersion\PreviewHandlers" /v "%CLSID%" /f >nul 2>&1
reg delete "HKLM\Software\Classes\CLSID\%CLSID%" /v AppID /f >nul 2>&1
regsvr32 /s /u GdbPreviewHandler.comhost.dll
GDBPreviewer.exe --uninstall
