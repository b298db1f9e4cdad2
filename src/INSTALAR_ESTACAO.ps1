# Installs the station: checks that the installer executable it was given exists.
param([switch]$Direto, [string]$ExecutavelInstalador)

if (-not $ExecutavelInstalador -or -not (Test-Path -LiteralPath $ExecutavelInstalador -PathType Leaf)) {
    Write-Error "Instalador inexistente: $ExecutavelInstalador"
    exit 1
}
Write-Output "Instalador encontrado: $ExecutavelInstalador"
exit 0
