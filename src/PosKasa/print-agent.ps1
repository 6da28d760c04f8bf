# POS Kasa yazici ajani v6: 127.0.0.1:9247, Kasa sayfasinin fislerini yaziciya gonderir
#   GET /        -> {"ok":true,"v":6}
#   POST /print  -> govde (UTF-8 metin) varsayilan yaziciya
$utf8 = New-Object System.Text.UTF8Encoding($false)
$listener = New-Object System.Net.Sockets.TcpListener([System.Net.IPAddress]::Loopback, 9247)
$listener.Start()

function Send-Answer($stream, $code, $json)
{
    $reason = @{ 200 = 'OK'; 400 = 'Bad Request'; 404 = 'Not Found' }[$code]
    $body = $utf8.GetBytes($json)
    $head = "HTTP/1.1 $code $reason`r`nAccess-Control-Allow-Origin: *`r`n" +
            "Content-Type: application/json; charset=utf-8`r`nContent-Length: $($body.Length)`r`nConnection: close`r`n`r`n"
    $bytes = [System.Text.Encoding]::ASCII.GetBytes($head)
    $stream.Write($bytes, 0, $bytes.Length)
    $stream.Write($body, 0, $body.Length)
}

function Read-Request($stream)
{
    # basliklar bos satira kadar bayt bayt
    $head = ''
    while (-not $head.EndsWith("`r`n`r`n"))
    {
        $b = $stream.ReadByte()
        if ($b -lt 0) { return $null }           # baglanti koptu
        $head += [char]$b
    }
    $lines = $head -split "`r`n"
    $length = 0
    foreach ($line in $lines)
    {
        if ($line -match '^Content-Length:\s*(\d+)') { $length = [int]$Matches[1] }
    }
    # govde Content-Length kadar bayt
    $body = New-Object byte[] $length
    $read = 0
    while ($read -lt $length)
    {
        $n = $stream.Read($body, $read, $length - $read)
        if ($n -le 0) { return $null }
        $read += $n
    }
    $first = $lines[0] -split ' '
    return @{ Method = $first[0]; Path = $first[1]; Body = $utf8.GetString($body) }
}

while ($true)
{
    $client = $listener.AcceptTcpClient()
    try
    {
        $stream = $client.GetStream()
        $stream.ReadTimeout = 10000
        $req = Read-Request $stream
        if (-not $req) { continue }
        if ($req.Method -eq 'GET' -and $req.Path -eq '/')
        {
            Send-Answer $stream 200 '{"ok":true,"v":6}'
        }
        elseif ($req.Method -eq 'POST' -and $req.Path -eq '/print')
        {
            if ([string]::IsNullOrWhiteSpace($req.Body)) { Send-Answer $stream 400 '{"ok":false}'; continue }
            $req.Body | Out-Printer -ErrorAction Stop
            Send-Answer $stream 200 '{"ok":true}'
        }
        else
        {
            Send-Answer $stream 404 '{"ok":false}'
        }
    }
    catch { }                                    # istemci hatasi ajani durdurmaz
    finally { $client.Close() }
}
