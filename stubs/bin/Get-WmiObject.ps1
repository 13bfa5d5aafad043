# Stand-in for Windows PowerShell's Get-WmiObject: gives the instances of the class from the
# computer's wmi/Class.json under STUB_FARM. The real cmdlet's other parameters that scripts pass are
# accepted and have no effect.
Add-Type -AssemblyName System.Management

function Get-WmiObject {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)] [string] $Class,
        [string] $ComputerName = 'localhost',
        $Authentication,
        $Impersonation
    )
    $file = Join-Path $env:STUB_FARM $ComputerName 'wmi' "$Class.json"
    if (-not (Test-Path -LiteralPath $file)) {
        Write-Error "Invalid class $Class on $ComputerName"
        return
    }
    Get-Content -LiteralPath $file -Raw | ConvertFrom-Json
}
