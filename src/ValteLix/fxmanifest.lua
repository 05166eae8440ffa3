fx_version 'cerulean'
game 'gta5'

server_script 'Server/bin/Release/netstandard2.0/ValteLix.Server.net.dll'
