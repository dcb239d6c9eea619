namespace SharpGLTF.Scenes { }
