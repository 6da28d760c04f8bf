# Stand-in: Windows yazicisi yerine; her cikti $env:PRINTER_FILE dosyasinin sonuna eklenir
function Out-Printer
{
    param([Parameter(ValueFromPipeline = $true)] $InputObject)
    process { [System.IO.File]::AppendAllText($env:PRINTER_FILE, ($InputObject | Out-String)) }
}
