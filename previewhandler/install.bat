@echo off
rem Registers the preview handler in HKLM (run as administrator), then the per-user integration.
setlocal
set CLSID={7A4C1B2E-8D3F-4B9A-9E5C-0F1A2B3C4D5E}
cd /d "%~dp0"
regsvr32 /s GdbPreviewHandler.comhost.dll || goto :failed
rem AppID of the system's preview host (prevhost.exe) for 64-bit handlers.
reg add "HKLM\Software\Classes\CLSID\%CLSID%" /v AppID /d "{6d2b5079-2f0b-48dd-ab7f-97cec514d30b}" /f >nul || goto :failed
reg add "HKLM\Software\Microsoft\Windows\CurrentVersion\PreviewHandlers" /v "%CLSID%" /d "GDB Previewer" /f >nul || goto :failed
GDBPreviewer.exe --install
exit /b 0
:failed
echo Installation failed; run install.bat as administrator.
exit /b 1
