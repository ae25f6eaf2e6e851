# Installs the Excel AI add-in for the current user. Run by the setup program from the folder
# where it extracted its payload: copies the add-in's files into the user's add-in folder,
# registers the add-in with Excel (HKCU), and writes the installed version to the version file.
# The setup passes the log and version-file paths in EXCEL_AI_ADDIN_INSTALL_LOG and
# EXCEL_AI_ADDIN_INSTALL_VERSION_FILE. Exit code 0 on success, 2 on failure.
param(
    [switch]$NoPause
)

$ErrorActionPreference = 'Stop'
$logPath = $env:EXCEL_AI_ADDIN_INSTALL_LOG
$versionFile = $env:EXCEL_AI_ADDIN_INSTALL_VERSION_FILE
$addinKey = 'HKCU\Software\Microsoft\Office\Excel\Addins\ExcelAiAddin.Vsto'
$dllName = 'ExcelAiAddin.Vsto.dll'

function Write-Log([string]$message)
{
    $line = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $message
    Write-Host $line
    if ($logPath)
    {
        Add-Content -LiteralPath $logPath -Value $line -Encoding UTF8
    }
}

function Set-AddinValue([string]$name, [string]$type, [string]$data)
{
    & reg.exe add $addinKey /v $name /t $type /d $data /f | Out-Null
    if ($LASTEXITCODE -ne 0)
    {
        throw "reg.exe add $addinKey /v $name failed with exit code $LASTEXITCODE."
    }
    Write-Log "Registered $name = $data"
}

$exitCode = 0
try
{
    $sourceDir = $PSScriptRoot
    if (-not (Test-Path -LiteralPath (Join-Path $sourceDir $dllName)))
    {
        throw "The add-in assembly $dllName is missing from the installer payload."
    }

    # LOCALAPPDATA is not set outside Windows; the .NET folder stands in for it there.
    $localAppData = $env:LOCALAPPDATA
    if (-not $localAppData)
    {
        $localAppData = [Environment]::GetFolderPath('LocalApplicationData')
    }
    $installDir = Join-Path (Join-Path $localAppData 'ExcelAiAddin') 'Addin'
    Write-Log "Installing from $sourceDir to $installDir"
    New-Item -ItemType Directory -Path $installDir -Force | Out-Null

    # Everything the setup extracted except its own files is the add-in.
    $setupFiles = @('install-user.ps1', 'payload.zip', [System.IO.Path]::GetFileName("$versionFile"))
    Get-ChildItem -LiteralPath $sourceDir | Where-Object { $setupFiles -notcontains $_.Name } | ForEach-Object {
        Copy-Item -LiteralPath $_.FullName -Destination $installDir -Recurse -Force
        Write-Log "Copied $($_.Name)"
    }

    $installedDll = Join-Path $installDir $dllName
    $manifest = 'file:///' + ((Join-Path $installDir 'ExcelAiAddin.Vsto.vsto') -replace '\\', '/').TrimStart('/') + '|vstolocal'
    Set-AddinValue 'Manifest' 'REG_SZ' $manifest
    Set-AddinValue 'FriendlyName' 'REG_SZ' 'Excel AI 万能助手'
    Set-AddinValue 'Description' 'REG_SZ' 'Excel AI 万能助手 Office Excel 版'
    Set-AddinValue 'LoadBehavior' 'REG_DWORD' '3'

    $version = [System.Reflection.AssemblyName]::GetAssemblyName($installedDll).Version.ToString()
    if ($versionFile)
    {
        Set-Content -LiteralPath $versionFile -Value $version -Encoding UTF8
    }
    Write-Log "Installed version $version"
}
catch
{
    Write-Log "Install failed: $($_.Exception.Message)"
    $exitCode = 2
}

if (-not $NoPause)
{
    Read-Host 'Press Enter to close' | Out-Null
}
exit $exitCode
