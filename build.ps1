# Puts the depth model in src/Models when it is missing, then publishes RobloShaders to publish/.
# Windows PowerShell:  powershell -ExecutionPolicy Bypass -File build.ps1
param(
    [string]$ModelUrl = "https://huggingface.co/onnx-community/depth-anything-v2-small/resolve/main/onnx/model.onnx",
    [string]$Runtime = "win-x64"
)
$ErrorActionPreference = "Stop"
$model = Join-Path $PSScriptRoot "src\Models\depth_anything_v2_small.onnx"
if (-not (Test-Path $model)) {
    New-Item -ItemType Directory -Force -Path (Split-Path $model) | Out-Null
    Write-Host "Downloading the depth model (about 100 MB) ..."
    # A partial download must not pass for the model: it is written beside it and moved when complete.
    Invoke-WebRequest -Uri $ModelUrl -OutFile "$model.part" -UseBasicParsing
    Move-Item "$model.part" $model
}
dotnet publish (Join-Path $PSScriptRoot "src\RobloShaders.csproj") -c Release -r $Runtime --self-contained false -o (Join-Path $PSScriptRoot "publish")
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
Write-Host "Published to publish\RobloShaders.exe"
