/* Stand-in for the Windows shell's shell32.dll, which Linux lacks: RegistryHelper P/Invokes
 * SHChangeNotify after it writes or removes file associations. No shell is there to tell, so it
 * does nothing. The build compiles it into libshell32.so beside the assemblies. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
}
