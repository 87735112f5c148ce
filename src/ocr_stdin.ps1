# OCR de DocFace (Windows PowerShell 5.1, Windows.Media.Ocr) sur des images PNG reçues en base64.
# Protocole (ASCII, une ligne par message) : écrit READY, puis pour chaque ligne lue répond
# "OK" (aucun texte), "OK <base64 du texte UTF-8, lignes séparées par \n>" ou "ERR".
# Sans moteur OCR disponible, le script sort sans écrire READY (DocFace considère l'OCR indisponible).
$ErrorActionPreference = 'Stop'

try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]

    # WindowsRuntimeSystemExtensions.AsTask(IAsyncOperation<T>) : attente d'une opération WinRT.
    $asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and
        $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]

    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
    if ($engine -eq $null) {
        $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage([Windows.Globalization.Language]::new('fr-FR'))
    }
    if ($engine -eq $null) { throw 'aucun moteur Windows.Media.Ocr' }
} catch {
    [Console]::Error.WriteLine("ocr_stdin : $_")
    exit 1
}

function Await($op, [Type]$type) {
    $task = $asTask.MakeGenericMethod($type).Invoke($null, @($op))
    $null = $task.Wait(-1)
    $task.Result
}

function Reconnaitre([byte[]]$png) {
    $ms = [System.IO.MemoryStream]::new($png)
    try {
        $ras = [System.IO.WindowsRuntimeStreamExtensions]::AsRandomAccessStream($ms)
        $dec = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($ras)) ([Windows.Graphics.Imaging.BitmapDecoder])
        # Au-delà de MaxImageDimension, RecognizeAsync refuse l'image : on la réduit à cette taille.
        $tr = [Windows.Graphics.Imaging.BitmapTransform]::new()
        $k = [Windows.Media.Ocr.OcrEngine]::MaxImageDimension / [Math]::Max($dec.PixelWidth, $dec.PixelHeight)
        if ($k -lt 1) {
            $tr.ScaledWidth = [uint32][Math]::Floor($dec.PixelWidth * $k)
            $tr.ScaledHeight = [uint32][Math]::Floor($dec.PixelHeight * $k)
        }
        $bmp = Await ($dec.GetSoftwareBitmapAsync([Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8,
            [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied, $tr,
            [Windows.Graphics.Imaging.ExifOrientationMode]::IgnoreExifOrientation,
            [Windows.Graphics.Imaging.ColorManagementMode]::DoNotColorManage)) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $res = Await ($engine.RecognizeAsync($bmp)) ([Windows.Media.Ocr.OcrResult])
        $bmp.Dispose()
        return (@($res.Lines | ForEach-Object { $_.Text }) -join "`n")
    } finally { $ms.Dispose() }
}

[Console]::Out.WriteLine('READY')
[Console]::Out.Flush()
while (($ligne = [Console]::In.ReadLine()) -ne $null) {
    try {
        $texte = Reconnaitre ([Convert]::FromBase64String($ligne.Trim()))
        if ([string]::IsNullOrEmpty($texte)) { $rep = 'OK' }
        else { $rep = 'OK ' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($texte)) }
    } catch {
        $rep = 'ERR'
    }
    [Console]::Out.WriteLine($rep)
    [Console]::Out.Flush()
}
