# Local OCR for VisualOcrService (Windows PowerShell 5.1, Windows only): renders each page of the
# image or PDF to a PNG, reads its words with Windows.Media.Ocr, writes the pages JSON the reader
# takes (PageNumber, RasterPath, Width, Height, Words, OriginalRasterPath) and hands it to
# Readers/MelteRio.GeoSite.Reader.exe, which writes the result at -OutputPath.
param([Parameter(Mandatory)][string]$InputPath, [Parameter(Mandatory)][string]$OutputPath, [Parameter(Mandatory)][string]$WorkFolder)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
function Await($operation, [type]$type) { $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation)); $task.Wait(); $task.Result }
function AwaitAction($action) { ([System.WindowsRuntimeSystemExtensions]::AsTask($action)).Wait() }
[void][Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
[void][Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime]
[void][Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
[void][Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]

$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($InputPath)) ([Windows.Storage.StorageFile])
$folder = Await ([Windows.Storage.StorageFolder]::GetFolderFromPathAsync($WorkFolder)) ([Windows.Storage.StorageFolder])
$rasters = @()
if ([IO.Path]::GetExtension($InputPath) -ieq '.pdf') {
    $pdf = Await ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($file)) ([Windows.Data.Pdf.PdfDocument])
    for ($i = 0; $i -lt $pdf.PageCount; $i++) {
        $target = Await ($folder.CreateFileAsync("page$($i + 1).png", [Windows.Storage.CreationCollisionOption]::ReplaceExisting)) ([Windows.Storage.StorageFile])
        $stream = Await ($target.OpenAsync([Windows.Storage.FileAccessMode]::ReadWrite)) ([Windows.Storage.Streams.IRandomAccessStream])
        $options = New-Object Windows.Data.Pdf.PdfPageRenderOptions
        $page = $pdf.GetPage($i); $options.DestinationWidth = [uint32]($page.Size.Width * 2)
        AwaitAction ($page.RenderToStreamAsync($stream, $options)); $stream.Dispose(); $page.Dispose()
        $rasters += $target.Path
    }
} else { $rasters += $InputPath }

$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
if ($null -eq $engine) { throw 'No hay idiomas OCR de Windows instalados.' }
$pages = @()
for ($i = 0; $i -lt $rasters.Count; $i++) {
    $raster = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($rasters[$i])) ([Windows.Storage.StorageFile])
    $stream = Await ($raster.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    $read = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    $words = @($read.Lines | ForEach-Object { $_.Words } | ForEach-Object { @{ Text = $_.Text; Left = $_.BoundingRect.X; Top = $_.BoundingRect.Y; Width = $_.BoundingRect.Width; Height = $_.BoundingRect.Height } })
    $pages += @{ PageNumber = $i + 1; RasterPath = $rasters[$i]; OriginalRasterPath = $rasters[$i]; Width = $bitmap.PixelWidth; Height = $bitmap.PixelHeight; Words = $words }
    $stream.Dispose()
}
$pagesPath = Join-Path $WorkFolder 'pages.json'
[IO.File]::WriteAllText($pagesPath, (ConvertTo-Json -InputObject $pages -Depth 5))
& (Join-Path $PSScriptRoot '..\Readers\MelteRio.GeoSite.Reader.exe') $pagesPath $OutputPath
if ($LASTEXITCODE -ne 0) { throw "El lector OCR terminó con el código $LASTEXITCODE." }
