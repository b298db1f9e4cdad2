# Builds bin/EstacaoSetup.exe, a Windows Forms WinExe for .NET Framework 4.8, with Mono's mcs.
# Off Windows the stand-in stubs/WindowsIdentity.cs is compiled in.
MCS = mcs -nologo -sdk:4.8 -r:System.Windows.Forms
STUBS = $(if $(filter Windows_NT,$(OS)),,stubs/WindowsIdentity.cs)

bin/EstacaoSetup.exe: src/EstacaoSetup.cs src/INSTALAR_ESTACAO.ps1 $(STUBS)
	mkdir -p bin
	$(MCS) -target:winexe -resource:src/INSTALAR_ESTACAO.ps1,INSTALAR_ESTACAO.ps1 -out:$@ src/EstacaoSetup.cs $(STUBS)

bin/Tests.exe: tests/Tests.cs bin/EstacaoSetup.exe
	$(MCS) -r:bin/EstacaoSetup.exe -out:$@ tests/Tests.cs $(STUBS)

test: bin/Tests.exe
	stubs/start $(CURDIR)/bin/Tests.exe

.PHONY: test
