MCS = mcs -sdk:4.8 -unsafe -r:System.Drawing -r:System.Windows.Forms
wth55.exe: src/*.cs
	$(MCS) -out:$@ $^
test: src/*.cs tests/*.cs
	$(MCS) -r:Microsoft.CSharp -main:Tests -out:tests.exe $^
	xvfb-run -a mono tests.exe
